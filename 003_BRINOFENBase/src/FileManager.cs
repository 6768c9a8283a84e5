/*
 * Wraps System.IO calls behind Task-returning methods, on paths under PCLStorage's local storage
 * folder that PathOf builds. Every method except WriteBinaryFile runs synchronously and returns a
 * completed task, so its exceptions are thrown when it is called, not when it is awaited.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PCLStorage;

namespace BRINOFEN.Base
{
    /// <summary>
    /// File work in folders under the app's local storage; folder names are relative to it.
    /// </summary>
    public static class FileManager
    {
        static string PathOf(string folder, string fileName = null)
        {
            // A null folder means the storage root itself. For example, folder "Issues" and file
            // "a.zip" give the root plus "Issues/a.zip". Path.Combine lets a rooted argument
            // replace everything before it.
            var path = Path.Combine(FileSystem.Current.LocalStorage.Path, folder ?? string.Empty);
            return fileName == null ? path : Path.Combine(path, fileName);
        }

        public static Task<string> CreateDirectory(string folder)
        {
            // Does nothing if the folder already exists and returns the full path either way.
            return Task.FromResult(Directory.CreateDirectory(PathOf(folder)).FullName);
        }

        public static Task<string> GetLocalFilePath(string folder, string fileName)
        {
            return Task.FromResult(PathOf(folder, fileName));
        }

        public static Task<bool> FileExists(string folder, string fileName)
        {
            return Task.FromResult(File.Exists(PathOf(folder, fileName)));
        }

        public static async Task WriteBinaryFile(string folder, string fileName, byte[] data)
        {
            // The folder is created first so that File.Create does not fail on a missing folder.
            // An existing file is overwritten.
            Directory.CreateDirectory(PathOf(folder));
            using (var stream = File.Create(PathOf(folder, fileName)))
            {
                await stream.WriteAsync(data, 0, data.Length);
            }
        }

        public static Task WriteTextFile(string folder, string fileName, string content)
        {
            Directory.CreateDirectory(PathOf(folder));
            // Creates the folder if needed and overwrites any existing file.
            File.WriteAllText(PathOf(folder, fileName), content);
            return Task.CompletedTask;
        }

        public static Task<string> ReadTextFile(string folder, string fileName)
        {
            // Throws if the file does not exist, rather than returning an empty string.
            return Task.FromResult(File.ReadAllText(PathOf(folder, fileName)));
        }

        public static Task<bool> DeleteFile(string folder, string fileName)
        {
            var path = PathOf(folder, fileName);
            if (!File.Exists(path))
            {
                // False means there was no file; it does not signal an error.
                return Task.FromResult(false);
            }
            File.Delete(path);
            return Task.FromResult(true);
        }

        public static Task<bool> DeleteLocalPath(string folder)
        {
            var path = PathOf(folder);
            if (!Directory.Exists(path))
            {
                return Task.FromResult(false);
            }
            // Recursive, so all files and subfolders under the folder are removed too.
            Directory.Delete(path, true);
            return Task.FromResult(true);
        }

        public static Task<IList<string>> GetFileListInSubFolder(string folder, string subFolder)
        {
            var path = PathOf(folder, subFolder);
            // A missing subfolder gives an empty list instead of an error. The list holds bare
            // file names of that folder only, without nested folders.
            IList<string> names = Directory.Exists(path)
                ? Directory.GetFiles(path).Select(Path.GetFileName).ToList()
                : new List<string>();
            return Task.FromResult(names);
        }
    }
}
