using System.IO;

namespace FirmwareUpdateApi
{
    public static class FileUtilities
    {
        /// <summary>
        /// Deletes the folder with all its files and subfolders. Read-only files are deleted too.
        /// </summary>
        public static void DeleteFolder(string path)
        {
            foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }

            Directory.Delete(path, true);
        }
    }
}
