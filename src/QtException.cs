/*
 * Defines exceptions that differ only in the Prefix they set and in whether OutputException traces
 * anything. QtLogException, its subclass QtUnsupportedException and QtBadReturnException print
 * nothing. The other kinds trace the prefix with the text passed to OutputException, which need
 * not be the exception's own message.
 */
using System;

namespace IxmeZo.Seltaro.QtCreator
{
    public class QtException : System.Exception
    {
        public String Prefix
        {
            get
            {
                return prefix;
            }
            protected set
            {
                prefix = value;
            }
        }
        protected string prefix = "Bad Prefix";

        public QtException(String str) : base(str) { }

        public virtual void OutputException(String s)
        {
            // Prefix holds the value set by the subclass constructor, which runs after the base
            // constructor.
            LogAccess.Trace("QtCreator: " + Prefix + ": " + s);
        }
    }

    public class QtErrorException : QtException
    {
        public QtErrorException(String str) : base(str) { Prefix = "Error"; }
    }

    public class QtWarningException : QtException
    {
        public QtWarningException(String str) : base(str) { Prefix = "Warning"; }
    }

    public class QtLogException : QtException
    {
        public QtLogException(String str) : base(str) { Prefix = "Log"; }

        public override void OutputException(string s)
        {
            // Don't do anything in this class.
        }
    }

    public class QtDebugException : QtException
    {
        public QtDebugException(String str) : base(str) { Prefix = "Debug"; }
    }

    public class QtUnsupportedException : QtLogException
    {
        public QtUnsupportedException(String str) : base(str) { Prefix = "Unsupported"; }
    }

    public class QtBadReturnException : QtException
    {
        public QtBadReturnException() : base("") { Prefix = ""; }

        public override void OutputException(string s)
        {
            // Do nothing
        }
    }
}
