/*
 * Runs the library from the command line: "extract" turns a file into an XLIFF, optionally through
 * a filter XML document, and "restore" writes the translated XLIFF of a file back in the file's
 * own format. Main turns any exception into its message and exit code 1. Run returns 0 on success,
 * 1 when no XLIFF is made or found, and 2 with the usage text for any other arguments.
 */
using System;
using System.IO;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XliffKit;

// The library's start: turns a file into XLIFF, or restores a translated XLIFF into the file's format.
static class Program
{
    static int Main(string[] args)
    {
        try
        {
            return Run(args);
        }
        catch (Exception e)
        {
            // the library refuses a file it cannot read here, and says why
            Console.WriteLine(e.Message);
            return 1;
        }
    }

    static int Run(string[] args)
    {
        if (args.Length >= 4 && args[0] == "extract")
        {
            XmlDocument filter = null;
            // The fifth argument is the filter document, and arguments after it are ignored;
            // without it the filter stays null.
            if (args.Length > 4)
            {
                filter = new XmlDocument();
                filter.Load(Path.GetFullPath(args[4]));
            }
            XliffFile xliff = XliffFile.GetXliff(new Url(Path.GetFullPath(args[1])), args[2], args[3], filter);
            if (xliff == null)
            {
                Console.WriteLine("No XLIFF made: {0} does not exist or no converter reads it.", args[1]);
                return 1;
            }
            Console.WriteLine("Wrote {0} ({1} segments) and {2}", xliff.SourceUrl, xliff.Count, xliff.Skeleton);
            return 0;
        }
        // Restore needs exactly four arguments, so an extra one falls through to the usage text.
        if (args.Length == 4 && args[0] == "restore")
        {
            XliffFile xliff = XliffFile.GetXliff(new Url(Path.GetFullPath(args[1])), args[2]);
            if (xliff == null)
            {
                Console.WriteLine("No {0} XLIFF of {1} to restore.", args[2], args[1]);
                return 1;
            }
            Console.WriteLine("Wrote {0}", xliff.Restore(new Url(Path.GetFullPath(args[3]))));
            return 0;
        }
        Console.WriteLine("usage: extract <file> <source-lang> <target-lang> [filter]");
        Console.WriteLine("       restore <file> <target-lang> <out-file>");
        return 2;
    }
}
