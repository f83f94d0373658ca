using System;
using System.IO;
using System.Linq;
using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XliffKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XliffKit.Tests
{
    /// <summary>A fresh folder for a test's files, and the steps of a translation round trip.</summary>
    public sealed class TestFiles : IDisposable
    {
        public TestFiles()
        {
            // A new GUID per test keeps each test's files apart, so leftovers from one test never
            // reach another.
            Folder = Path.Combine(Path.GetTempPath(), "xliffkit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // These flags are static and shared by every test, so the constructor resets them each
            // time. Parallel runs are turned off for the assembly for the same reason.
            GlobalVariables.InTrial = true;
            XliffFile.BilingualXliff = false;
        }

        public string Folder { get; private set; }

        public IUrl Write(string name, string contents)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllText(path, contents);
            return new Url(path);
        }

        public string Read(string name) { return File.ReadAllText(Path.Combine(Folder, name)); }

        public IUrl Url(string name) { return new Url(Path.Combine(Folder, name)); }

        /// <summary>Gives every segment the translation translate makes of its source (XML text form), and saves.</summary>
        public static void Translate(XliffFile xliff, Func<string, string> translate)
        {
            foreach (TranslationUnit unit in xliff.TranslationUnits)
            {
                for (int i = 0; i < unit.SegSource.Segments.Count; i++)
                    unit.Target[i].TokenizedString = TokenizedString.CreateFromXliff(translate(unit.SegSource.Segments[i].TokenizedString.XliffString));
            }
            xliff.Save();
        }

        /// <summary>A translation that upper-cases the text of an XLIFF segment and leaves its tags alone.</summary>
        public static string Upper(string xliff)
        {
            // The tag alternative comes first, so a tag's content is kept whole. Entities are
            // kept, so "&amp;" never becomes "&AMP;". For example "a <ph id=\"1\">x</ph>" gives "A
            // <ph id=\"1\">x</ph>".
            return System.Text.RegularExpressions.Regex.Replace(xliff, @"<(bpt|ept|ph|it)\b[^>]*>.*?</\1>|&#?\w+;|[^<&]+", m => m.Value[0] == '<' || m.Value[0] == '&' ? m.Value : m.Value.ToUpperInvariant());
        }

        /// <summary>Restores the file's target-language XLIFF (its source when source) out of trial into name, and gives the text written.</summary>
        public string Restore(IUrl original, string targetLanguage, string name, bool source = false)
        {
            // Restoring needs trial mode off. The finally block puts it back on even when the
            // restore throws.
            GlobalVariables.InTrial = false;
            try
            {
                XliffFile xliff = XliffFile.GetXliff(original, targetLanguage);
                if (source)
                    xliff.RestoreSource(Url(name));
                else
                    xliff.Restore(Url(name));
                return Read(name);
            }
            finally
            {
                GlobalVariables.InTrial = true;
            }
        }

        public static string[] Sources(XliffFile xliff)
        {
            return xliff.TranslationUnits.SelectMany(u => u.SegSource.Segments).Select(s => s.TokenizedString.DisplayString).ToArray();
        }

        /// <summary>
        /// The delete is recursive because tests create subfolders such as "old" and "copy".
        /// </summary>
        public void Dispose() { Directory.Delete(Folder, true); }
    }
}
