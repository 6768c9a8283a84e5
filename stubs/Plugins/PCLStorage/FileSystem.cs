// Stand-in for PCLStorage's FileSystem/folder/file classes: real files and folders through System.IO.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PCLStorage
{
    public static class FileSystem
    {
        public static IFileSystem Current { get; } = new DesktopFileSystem();
    }

    /// <summary>The file system of this machine, rooted at <see cref="AppDataFolder.Path"/>.</summary>
    public class DesktopFileSystem : IFileSystem
    {
        public IFolder LocalStorage => new FileSystemFolder(AppDataFolder.Path);

        public Task<IFile> GetFileFromPathAsync(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            IFile file = File.Exists(path) ? new FileSystemFile(path) : null;
            return Task.FromResult(file);
        }
    }

    public class FileSystemFolder : IFolder
    {
        public FileSystemFolder(string path)
        {
            Path = System.IO.Path.GetFullPath(path);
            Name = System.IO.Path.GetFileName(Path.TrimEnd(System.IO.Path.DirectorySeparatorChar));
        }

        public string Name { get; }
        public string Path { get; }

        public Task<IFolder> GetFolderAsync(string name)
        {
            string path = System.IO.Path.Combine(Path, name);
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException("Folder does not exist: " + path);
            }

            return Task.FromResult<IFolder>(new FileSystemFolder(path));
        }

        /// <summary>
        /// The file work runs on the calling thread, and the returned task is already complete.
        /// PCLStorage's CreateFileAsync also takes an optional CancellationToken, which this stub
        /// has no parameter for.
        /// </summary>
        public Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option)
        {
            if (!Directory.Exists(Path))
            {
                throw new DirectoryNotFoundException("Folder does not exist: " + Path);
            }

            string path = System.IO.Path.Combine(Path, desiredName);
            if (File.Exists(path))
            {
                switch (option)
                {
                    case CreationCollisionOption.OpenIfExists:
                        return Task.FromResult<IFile>(new FileSystemFile(path));
                    case CreationCollisionOption.FailIfExists:
                        throw new IOException("File already exists: " + path);
                    case CreationCollisionOption.ReplaceExisting:
                        File.Delete(path);
                        break;
                    case CreationCollisionOption.GenerateUniqueName:
                        string stem = System.IO.Path.GetFileNameWithoutExtension(desiredName);
                        string extension = System.IO.Path.GetExtension(desiredName);
                        for (int n = 2; File.Exists(path); n++)
                        {
                            path = System.IO.Path.Combine(Path, $"{stem} ({n}){extension}");
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(option));
                }
            }

            using (new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            {
            }

            return Task.FromResult<IFile>(new FileSystemFile(path));
        }

        public Task<IList<IFile>> GetFilesAsync()
        {
            if (!Directory.Exists(Path))
            {
                throw new DirectoryNotFoundException("Folder does not exist: " + Path);
            }

            IList<IFile> files = Directory.GetFiles(Path)
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => (IFile)new FileSystemFile(f))
                .ToList();
            return Task.FromResult(files);
        }
    }

    public class FileSystemFile : IFile
    {
        public FileSystemFile(string path)
        {
            Path = System.IO.Path.GetFullPath(path);
            Name = System.IO.Path.GetFileName(Path);
        }

        public string Name { get; }
        public string Path { get; }

        public Task DeleteAsync()
        {
            if (!File.Exists(Path))
            {
                throw new FileNotFoundException("File does not exist: " + Path, Path);
            }

            File.Delete(Path);
            return Task.CompletedTask;
        }
    }
}
