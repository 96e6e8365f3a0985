/*
 * Forwards the library's messages to System.Diagnostics.Trace, so they appear only where a trace
 * listener is registered. LogMsg tags each line with the QtCreator category, while Trace writes it
 * untagged.
 */
namespace IxmeZo.Seltaro.QtCreator
{
    // The library's log: each message is one line through System.Diagnostics.Trace
    public static class LogAccess
    {
        public static void LogMsg(string message)
        {
            System.Diagnostics.Trace.WriteLine(message, "QtCreator");
        }

        public static void LogMsg(string format, params object[] args)
        {
            LogMsg(string.Format(format, args));
        }

        public static void Trace(string message)
        {
            System.Diagnostics.Trace.WriteLine(message);
        }

        public static void Trace(string format, params object[] args)
        {
            Trace(string.Format(format, args));
        }
    }
}
