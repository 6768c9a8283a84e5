/*
 * Copies files within the app's data folder. Both names go through GetLocalFilePath, and
 * CopyAssetsFile reuses CopyFile with a source under the app's base directory. Failures come back
 * as false rather than as exceptions.
 */
using System;
using System.IO;
using BRINOFEN.Base;
using Xamarin.Forms;

[assembly: Dependency(typeof(JALBEREX.Droid.FileAccessService))]
namespace JALBEREX.Droid
{
    /// <summary>
    /// Files in the app's data folder; relative names are taken from there.
    /// </summary>
    public class FileAccessService : IFileAccessService
    {
        public string GetLocalFilePath(string fileName)
        {
            return Path.Combine(PCLStorage.AppDataFolder.Path, fileName);
        }

        public bool CopyFile(string sourceFileName, string destFileName)
        {
            try
            {
                var destination = GetLocalFilePath(destFileName);
                // File.Copy fails when the destination's folders don't exist, so they are created
                // first.
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                // Passing true overwrites an existing destination file.
                File.Copy(GetLocalFilePath(sourceFileName), destination, true);
                return true;
            }
            catch (Exception)
            {
                // Any exception becomes false, including a missing source.
                return false;
            }
        }

        public bool CopyAssetsFile(string sourceFileName, string destFileName)
        {
            // Path.Combine keeps an absolute second part as it is, so this full path passes
            // through GetLocalFilePath unchanged.
            return CopyFile(Path.Combine(AppContext.BaseDirectory, "Assets", sourceFileName), destFileName);
        }
    }
}
