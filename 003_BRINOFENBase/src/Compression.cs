using System;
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
    }
}
