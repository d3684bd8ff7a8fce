// Stand-in for the maker's FolderZipper library. Not the real library: a small replacement
// written from this program's calls, over SharpZipLib's ZipOutputStream.
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace FolderZipper
{
    /// <summary>One archive open at a time; entries may be added from several threads in turn.</summary>
    public static class ZipUtility
    {
        static ZipOutputStream _zip;
        static readonly object _lock = new object();

        public static void OpenArchive(string path, string password)
        {
            lock (_lock)
            {
                _zip = new ZipOutputStream(File.Create(path));
                _zip.NameTransform = null;
                if (!string.IsNullOrEmpty(password))
                    _zip.Password = password;
            }
        }

        /// <summary>Adds the file under the entry name exactly as the caller gives it.</summary>
        public static void AddEntry(string entryName, string filePath)
        {
            lock (_lock)
            {
                ZipEntry entry = new ZipEntry(entryName);
                entry.DateTime = File.GetLastWriteTime(filePath);
                _zip.PutNextEntry(entry);
                using (FileStream file = File.OpenRead(filePath))
                    file.CopyTo(_zip);
                _zip.CloseEntry();
            }
        }

        public static void CloseArchive()
        {
            lock (_lock)
            {
                if (_zip != null)
                    _zip.Close();
                _zip = null;
            }
        }
    }
}
