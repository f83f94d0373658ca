/*
 * Represents a file or folder location as a path string that uses forward slashes. It turns
 * resources: URLs into paths under a Resources folder beside the assembly, and file: URIs into
 * local paths. Derived locations, such as extension changes, folders, child files and language
 * variants, are new Url objects built by string edits of that path, so an instance's path never
 * changes. Existence checks ask the file system each time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TELTATRO.CoreKit
{
    /// <summary>
    /// A location of a file or folder: a file system path, a file: URI or a resources: URL.
    /// </summary>
    public interface IUrl
    {
        string Name { get; }
        string Extension { get; }
        string OpenAs { get; }
        IUrl AddExtension(string extension);
        IUrl RemoveExtension();
        IUrl ToExtension(string extension);
        bool HasExtensionIn(string extensionList);
        bool DoesFileExist();
        bool DoesExist();
        bool DoesDirectoryExist();
        string ToFileSystemPath();
        IUrl ToFolder();
        string ToFolderPath();
        IUrl AddFile(string name);
        IUrl AddFileEscaped(string name);
        IUrl AddFolder(string name);
        IUrl GetLanguageUrl(string language);
        IUrl GetUrlWithoutLanguage();
        IUrl Clone();
        string GetFileName();
        string GetFileNameAndExtension();
        string ToRelative(IUrl folder);
    }

    public class Url : IUrl
    {
        private const string kResourcesScheme = "resources:";
        private readonly string mPath;

        public Url(string url)
        {
            if (url.StartsWith(kResourcesScheme, StringComparison.OrdinalIgnoreCase))
            {
                string folder = Path.GetDirectoryName(new Uri(typeof(Url).Assembly.CodeBase).LocalPath);
                // For example, "resources:Templates/a.xml" becomes Resources/Templates/a.xml in
                // the folder that holds the assembly.
                url = Path.Combine(folder, "Resources", url.Substring(kResourcesScheme.Length));
            }
            else if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                url = new Uri(url).LocalPath;
            }
            // Backslashes are stored as '/', so the path edits below look only for '/'.
            mPath = url.Replace('\\', '/');
        }

        public Url(IUrl url) : this(url.ToFileSystemPath())
        {
            OpenAs = url.OpenAs;
        }

        /// <summary>
        /// The relative part is URL-unescaped, so "my%20topic.htm" under a folder names "my
        /// topic.htm".
        /// </summary>
        public Url(IUrl folder, string relative)
            : this(Path.Combine(folder.ToFileSystemPath(), Uri.UnescapeDataString(relative.Replace('\\', '/'))))
        {
        }

        public static IUrl CompanyUserApplicationDataPath
        {
            get
            {
                return new Url(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), GlobalVariables.Company));
            }
        }

        public string OpenAs { get; set; }

        public bool IsRelative { get { return !Path.IsPathRooted(mPath); } }

        /// <summary>
        /// A trailing slash is dropped first, so the folder path "docs/" still has the Name "docs".
        /// </summary>
        public string Name { get { return Path.GetFileName(mPath.TrimEnd('/')); } }

        public string Extension
        {
            get
            {
                string ext = Path.GetExtension(Name);
                // The extension is the part after the last dot, without the dot: "a.tar.gz" gives
                // "gz", and a name without a dot gives an empty string.
                return ext.Length > 0 ? ext.Substring(1) : String.Empty;
            }
        }

        public IUrl AddExtension(string extension)
        {
            return new Url(mPath + "." + extension.TrimStart('.'));
        }

        public IUrl RemoveExtension()
        {
            // Cuts the extension and its dot off the path, so "t/page.htm" becomes "t/page"; with
            // no extension the path is copied unchanged.
            return Extension.Length == 0 ? Clone() : new Url(mPath.Substring(0, mPath.Length - Extension.Length - 1));
        }

        public IUrl ToExtension(string extension)
        {
            return RemoveExtension().AddExtension(extension);
        }

        public bool HasExtensionIn(string extensionList)
        {
            // Items are trimmed, a leading dot is dropped and case is ignored, so "HTM; .Html"
            // matches "page.html". An empty item matches a name with no extension.
            return extensionList.Split(';').Any(e => e.Trim().TrimStart('.').Equals(Extension, StringComparison.OrdinalIgnoreCase));
        }

        public bool DoesFileExist() { return File.Exists(mPath); }

        public bool DoesDirectoryExist() { return Directory.Exists(mPath); }

        public bool DoesExist() { return DoesFileExist() || DoesDirectoryExist(); }

        public string ToFileSystemPath() { return mPath; }

        public IUrl ToFolder()
        {
            string folder = Path.GetDirectoryName(mPath.TrimEnd('/'));
            // A bare file name has no folder part, so its folder is ".".
            return new Url(String.IsNullOrEmpty(folder) ? "." : folder);
        }

        public string ToFolderPath() { return ToFolder().ToFileSystemPath().TrimEnd('/') + "/"; }

        public IUrl AddFile(string name) { return new Url(mPath.TrimEnd('/') + "/" + name); }

        public IUrl AddFileEscaped(string name) { return AddFile(name); }

        public IUrl AddFolder(string name) { return AddFile(name); }

        public IUrl GetLanguageUrl(string language)
        {
            string name = Name;
            int dot = name.IndexOf('.');
            // The language goes before the first dot: "help.fltoc" with "de" gives
            // "help_de.fltoc", and "a.b.c" gives "a_de.b.c". Without a dot, or with a leading dot,
            // the language is appended.
            string localized = dot <= 0 ? name + "_" + language : name.Substring(0, dot) + "_" + language + name.Substring(dot);
            return ToFolder().AddFile(localized);
        }

        public IUrl GetUrlWithoutLanguage()
        {
            string name = Name;
            int dot = name.IndexOf('.');
            string stem = dot <= 0 ? name : name.Substring(0, dot);
            // Whatever follows the stem's last underscore is taken as the language, so
            // "help_de.fltoc" gives "help.fltoc". A stem with no underscore after its first
            // character comes back as a copy.
            int underscore = stem.LastIndexOf('_');
            if (underscore <= 0)
            {
                return Clone();
            }
            return ToFolder().AddFile(stem.Substring(0, underscore) + name.Substring(stem.Length));
        }

        public IUrl Clone() { return new Url(mPath) { OpenAs = OpenAs }; }

        public string GetFileName() { return Path.GetFileNameWithoutExtension(Name); }

        public string GetFileNameAndExtension() { return Name; }

        public string ToRelative(IUrl folder)
        {
            // The folder gets a trailing slash so Uri treats it as a directory: folder "p" and
            // file "p/t/a.htm" give "t/a.htm". The result is unescaped.
            Uri from = new Uri(Path.GetFullPath(folder.ToFileSystemPath()).TrimEnd('/') + "/");
            Uri to = new Uri(Path.GetFullPath(mPath));
            return Uri.UnescapeDataString(from.MakeRelativeUri(to).ToString());
        }

        public override bool Equals(object obj)
        {
            IUrl other = obj as IUrl;
            // Two locations are equal when their full paths match exactly, ignoring a trailing
            // '/'. GetHashCode uses the same form, so equal Urls hash alike.
            return other != null && Normalized(mPath) == Normalized(other.ToFileSystemPath());
        }

        public override int GetHashCode() { return Normalized(mPath).GetHashCode(); }

        public override string ToString() { return mPath; }

        private static string Normalized(string path) { return Path.GetFullPath(path).TrimEnd('/'); }
    }
}
