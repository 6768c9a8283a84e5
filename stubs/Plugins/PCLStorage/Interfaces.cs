// Stand-in for PCLStorage's interfaces: the folder, file and file-system members the app calls.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PCLStorage
{
    /// <summary>What to do when CreateFileAsync finds a file of that name already.</summary>
    public enum CreationCollisionOption
    {
        /// <summary>Add " (2)", " (3)" ... before the extension until the name is free.</summary>
        GenerateUniqueName = 0,
        /// <summary>Delete the existing file and create an empty one.</summary>
        ReplaceExisting = 1,
        /// <summary>Throw an IOException.</summary>
        FailIfExists = 2,
        /// <summary>Return the existing file unchanged.</summary>
        OpenIfExists = 3,
    }

    public interface IFileSystem
    {
        /// <summary>The app's private storage folder (see <see cref="AppDataFolder"/>).</summary>
        IFolder LocalStorage { get; }

        /// <summary>The file at that full path, or null when there is no such file.</summary>
        Task<IFile> GetFileFromPathAsync(string path);
    }

    public interface IFolder
    {
        string Name { get; }
        string Path { get; }

        /// <summary>The sub-folder of that name; throws DirectoryNotFoundException when it is missing.</summary>
        Task<IFolder> GetFolderAsync(string name);

        Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option);

        /// <summary>The files directly in this folder.</summary>
        Task<IList<IFile>> GetFilesAsync();
    }

    public interface IFile
    {
        string Name { get; }
        string Path { get; }

        /// <summary>Deletes the file; throws FileNotFoundException when it is already gone.</summary>
        Task DeleteAsync();
    }
}
