// Makes the reference movie of a clip: Example.exe Aurora|K2|Summit <clip folder> <clip xml file>
using System;
using System.Diagnostics;
using System.IO;
using IxmeZo.Seltaro.QtCreator;

class Program
{
    static int Main(string[] args)
    {
        // Exactly three arguments are needed: style, clip folder and clip xml file; any other
        // count exits with code 2.
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: Example.exe Aurora|K2|Summit <clip folder> <clip xml file>");
            return 2;
        }
        // Trace output also goes to the console.
        Trace.Listeners.Add(new ConsoleTraceListener());
        IXmlToQt qt = XmlToQt.Instance;
        // The xml file is read outside the try and before the style is checked, so a read error
        // does not give exit code 1.
        string xml = File.ReadAllText(args[2]);
        try
        {
            switch (args[0])
            {
                case "Aurora": qt.AuroraCreateQtMovieFromXmlString(args[1], xml); break;
                case "K2": qt.K2CreateQtMovieFromXmlString(args[1], xml); break;
                case "Summit": qt.SummitCreateQtMovieFromXmlString(args[1], xml); break;
                default: Console.Error.WriteLine("unknown style " + args[0]); return 2;
            }
        }
        catch (QtException e)
        {
            // Only a QtException maps to exit code 1; other exceptions escape Main.
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        return 0;
    }
}
