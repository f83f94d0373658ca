/*
 * Wraps System.IO file and folder operations on IUrl locations, reached through a shared instance.
 * Writing and copying create the target folder first, while deleting and changing attributes do
 * nothing when the file is absent. The Try methods that call a plain counterpart turn IOException
 * and UnauthorizedAccessException into false or null, and the plain methods let these exceptions
 * through.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TELTATRO.CoreKit
{
    public enum DeleteOldAction { Keep, Delete }

    public enum ReadOnlyAction { Keep, Overwrite }

    public enum FileTreeOperation { TopOnly, ToBottom }

    /// <summary>
    /// File operations on IUrls.
    /// </summary>
    public class FileSystem
    {
        public static FileSystem Shared { get; } = new FileSystem();

        /// <summary>The extension of the property file that stands beside an image.</summary>
        public static string PropertyFileExtension { get { return "props"; } }

        public static string TryGetChecksumFromFile(IUrl url)
        {
            try
            {
                using (MD5 md5 = MD5.Create())
                using (FileStream stream = File.OpenRead(url.ToFileSystemPath()))
                {
                    // The MD5 digest is written as 32 uppercase hex digits with the dashes
                    // removed. Null comes back only for an IOException, which includes a missing
                    // file.
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", String.Empty);
                }
            }
            catch (IOException)
            {
                return null;
            }
        }

        public bool CopyFile(IUrl from, IUrl to)
        {
            // The short form overwrites any existing target, read-only or not.
            return CopyFile(from, to, DeleteOldAction.Delete, ReadOnlyAction.Overwrite);
        }

        public bool CopyFile(IUrl from, IUrl to, DeleteOldAction deleteOld, ReadOnlyAction readOnly)
        {
            // Copying a location onto itself succeeds without touching the file; equality compares
            // full paths, as in Url.Equals.
            if (from.Equals(to))
            {
                return true;
            }
            if (to.DoesFileExist())
            {
                // An existing target is kept, and false returned, when old files are to be kept,
                // or when it is read-only and read-only files are to be kept. Otherwise its
                // read-only flag is cleared so File.Copy can overwrite it.
                if (deleteOld == DeleteOldAction.Keep || (IsReadOnly(to) && readOnly == ReadOnlyAction.Keep))
                {
                    return false;
                }
                SetReadOnly(to, false);
            }
            CreateDirectory(to.ToFolder());
            File.Copy(from.ToFileSystemPath(), to.ToFileSystemPath(), true);
            return true;
        }

        public bool TryCopyFile(IUrl from, IUrl to)
        {
            try { return CopyFile(from, to); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public void Copy(IUrl from, IUrl to) { CopyFile(from, to); }

        public void MoveFile(IUrl from, IUrl to)
        {
            if (from.Equals(to))
            {
                return;
            }
            // File.Move fails when the target exists, so any existing target is deleted first,
            // read-only or not.
            DeleteFile(to, true);
            CreateDirectory(to.ToFolder());
            File.Move(from.ToFileSystemPath(), to.ToFileSystemPath());
        }

        public void DeleteFile(IUrl url) { DeleteFile(url, false); }

        /// <param name="force">clears a read-only flag first</param>
        public void DeleteFile(IUrl url, bool force)
        {
            if (!url.DoesFileExist())
            {
                return;
            }
            if (force)
            {
                // File.Delete refuses a read-only file, so force clears the flag first.
                SetReadOnly(url, false);
            }
            File.Delete(url.ToFileSystemPath());
        }

        public void TryDeleteFile(IUrl url)
        {
            try { DeleteFile(url, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public void CreateDirectory(IUrl url) { Directory.CreateDirectory(url.ToFileSystemPath()); }

        public bool TryCreateDirectory(IUrl url)
        {
            try { CreateDirectory(url); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public bool DoesFileExist(IUrl url) { return url != null && url.DoesFileExist(); }

        public bool IsReadOnly(IUrl url)
        {
            return url.DoesFileExist() && (File.GetAttributes(url.ToFileSystemPath()) & FileAttributes.ReadOnly) != 0;
        }

        public void SetReadOnly(IUrl url, bool readOnly) { SetAttribute(url, FileAttributes.ReadOnly, readOnly); }

        public bool TrySetReadOnly(IUrl url, bool readOnly)
        {
            try { SetReadOnly(url, readOnly); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public bool IsHidden(IUrl url)
        {
            return url.DoesFileExist() && (File.GetAttributes(url.ToFileSystemPath()) & FileAttributes.Hidden) != 0;
        }

        public void SetHidden(IUrl url, bool hidden) { SetAttribute(url, FileAttributes.Hidden, hidden); }

        private static void SetAttribute(IUrl url, FileAttributes attribute, bool on)
        {
            if (!url.DoesFileExist())
            {
                return;
            }
            string path = url.ToFileSystemPath();
            FileAttributes attributes = File.GetAttributes(path);
            // The other attribute bits are kept; only the given flag is set or cleared.
            File.SetAttributes(path, on ? attributes | attribute : attributes & ~attribute);
        }

        /// <summary>The property file of an image: image.png has image.png.props.</summary>
        public IUrl GetFilePropertyFile(IUrl url)
        {
            // A URL that already has the props extension comes back as it is, so the extension is
            // never doubled into image.png.props.props.
            return url.HasExtensionIn(PropertyFileExtension) ? url : url.AddExtension(PropertyFileExtension);
        }

        /// <summary>Reads a text file, honouring its byte order mark (UTF-8 without one).</summary>
        public string ReadStringFromDisk(IUrl url) { return File.ReadAllText(url.ToFileSystemPath(), Encoding.UTF8); }

        public string TryReadStringFromDisk(IUrl url)
        {
            try { return ReadStringFromDisk(url); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// The default encoding is UTF-8 without a byte order mark.
        /// </summary>
        public void WriteToDisk(string contents, IUrl url) { WriteToDisk(contents, url, new UTF8Encoding(false)); }

        public void WriteToDisk(string contents, IUrl url, Encoding encoding)
        {
            CreateDirectory(url.ToFolder());
            File.WriteAllText(url.ToFileSystemPath(), contents, encoding);
        }

        public void WriteToDisk(MemoryStream stream, IUrl url)
        {
            CreateDirectory(url.ToFolder());
            // The stream's whole content is written whatever its current Position, because ToArray
            // copies from the start.
            File.WriteAllBytes(url.ToFileSystemPath(), stream.ToArray());
        }

        public bool TryWriteToDisk(MemoryStream stream, IUrl url)
        {
            try { WriteToDisk(stream, url); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public bool TryWriteToDisk(string contents, IUrl url, Encoding encoding)
        {
            try { WriteToDisk(contents, url, encoding); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public UrlList CollectFiles(IUrl folder) { return CollectFiles(folder, FileTreeOperation.TopOnly); }

        public UrlList CollectFiles(IUrl folder, FileTreeOperation operation)
        {
            SearchOption option = operation == FileTreeOperation.ToBottom ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Paths are sorted ordinally so the order does not depend on the file system. Every
            // file matches "*", and ToBottom also takes in all subfolders.
            return new UrlList(Directory.GetFiles(folder.ToFileSystemPath(), "*", option).OrderBy(f => f, StringComparer.Ordinal).Select(f => (IUrl)new Url(f)));
        }
    }
}
