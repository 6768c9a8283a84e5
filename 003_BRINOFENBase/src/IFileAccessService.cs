/*
 * Platform file operations: resolve a local path for a file name, and copy files or asset files,
 * each copy reporting success as a bool.
 */
namespace BRINOFEN.Base
{
    public interface IFileAccessService
    {
        string GetLocalFilePath(string fileName);

        bool CopyFile(string sourceFileName, string destFileName);

        bool CopyAssetsFile(string sourceFileName, string destFileName);
    }
}
