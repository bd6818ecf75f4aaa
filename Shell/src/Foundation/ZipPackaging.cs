using System.IO;
using System.IO.Compression;

namespace Shell.Foundation
{
    /// <summary>
    /// Each call opens the zip at zipPath, creating it when absent, and adds one entry in the
    /// folder given as a relative Windows folder such as @".\" or @".\AppData\".
    /// </summary>
    public static class ZipPackaging
    {
        public static void AddTextFileToZip(string zipPath, string entryName, string text, string folderInZip)
        {
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Update))
            using (var writer = new StreamWriter(archive.CreateEntry(EntryPath(folderInZip, entryName)).Open()))
            {
                writer.Write(text);
            }
        }

        public static void AddFileToZip(string zipPath, string sourceFilePath, string folderInZip)
        {
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Update))
            using (var source = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var entry = archive.CreateEntry(EntryPath(folderInZip, Path.GetFileName(sourceFilePath))).Open())
            {
                // The file is shared for writing, so a log file still in use can be copied.
                source.CopyTo(entry);
            }
        }

        private static string EntryPath(string folderInZip, string fileName)
        {
            var folder = folderInZip.Replace('\\', '/');
            if (folder.StartsWith("./"))
            {
                folder = folder.Substring(2);
            }

            return folder.TrimStart('/') + fileName;
        }
    }
}
