using System.IO;
using System.IO.Compression;

namespace Intel.PVT.Common
{
    public static class ZipHelper
    {
        /// <summary>
        /// Zips every file under dir, keeping the paths relative to it.
        /// </summary>
        public static void ZipDirectory(DirectoryInfo dir, FileInfo zip)
        {
            ZipFile.CreateFromDirectory(dir.FullName, zip.FullName);
        }

        /// <summary>
        /// Extracts every file of zipFile into dir, replacing files of the same name.
        /// </summary>
        public static void UnzipAllFilesToDir(string zipFile, string dir)
        {
            ZipFile.ExtractToDirectory(zipFile, dir, true);
        }
    }
}
