using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rebex.Zip;

namespace BRINOFEN.Base
{
    /// <summary>
    /// Zip archives in folders under the app's local storage.
    /// </summary>
    public static class Compression
    {
        /// <summary>
        /// Unpacks folder/zipName into targetFolder; false when the archive is missing or broken.
        /// </summary>
        public static bool Extract(string folder, string zipName, string targetFolder)
        {
            try
            {
                ZipArchive.ExtractAll(FileManager.GetLocalFilePath(folder, zipName).Result,
                    FileManager.CreateDirectory(targetFolder).Result);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Packs folder/fileName alone into targetFolder/zipName.
        /// </summary>
        public static async Task<bool> Compress(string folder, string fileName, string zipName, string targetFolder)
        {
            try
            {
                var zipPath = Path.Combine(await FileManager.CreateDirectory(targetFolder), zipName);
                ZipArchive.AddFiles(zipPath, new[] { await FileManager.GetLocalFilePath(folder, fileName) });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Packs every other file of folder into targetFolder/zipName.
        /// </summary>
        public static bool Zip(string folder, string targetFolder, string zipName)
        {
            try
            {
                var zipPath = Path.Combine(FileManager.CreateDirectory(targetFolder).Result, zipName);
                var files = Directory.GetFiles(FileManager.CreateDirectory(folder).Result).Where(f => f != zipPath);
                ZipArchive.AddFiles(zipPath, files);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
