using System;
using System.IO;
using TELTATRO.CoreKit;

namespace XliffKit.Tests
{
    /// <summary>A fresh folder for a test's files.</summary>
    public sealed class TestFiles : IDisposable
    {
        public TestFiles()
        {
            Folder = Path.Combine(Path.GetTempPath(), "xliffkit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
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

        public void Dispose() { Directory.Delete(Folder, true); }
    }
}
