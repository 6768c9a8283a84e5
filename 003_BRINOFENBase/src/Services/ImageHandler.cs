/*
 * Manages image files in the app's local images folder, plus one configurable folder, using
 * FileManager, Compression and the platform IFileAccessService from DependencyService. The folder
 * passed to the constructor (by default "Images") is used only for the emptiness check, folder
 * creation and debug log writing. Image methods always target IMAGES_DIRECTORY. Images arrive
 * either as an archive that is copied in, extracted in place and deleted, or as loose files copied
 * from an "images" subfolder of an update folder.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BRINOFEN.Base.Services
{
    public partial class ImageHandler
    {
        public const string IMAGES_DIRECTORY = "Images";

        readonly string _folder;

        public ImageHandler() : this(IMAGES_DIRECTORY) { }

        public ImageHandler(string folder)
        {
            _folder = folder;
        }

        /// <summary>
        /// Resolved through the dependency service on each access, and always the images folder,
        /// whatever folder the instance holds.
        /// </summary>
        string ImagesLocalPath => DependencyService.Get<IFileAccessService>().GetLocalFilePath(IMAGES_DIRECTORY);

        /// <summary>
        /// The local file of a stored image (an Image row's Location, a file in the images folder
        /// that the content packs fill), or null when there is no location. Images are stored at one
        /// size, so <paramref name="size"/> (0 from the callers: the stored size) picks no other file.
        /// </summary>
        public static string GetImageLocation(string location, int size = 0)
        {
            if (string.IsNullOrWhiteSpace(location))
                return null;

            var folder = DependencyService.Get<IFileAccessService>().GetLocalFilePath(IMAGES_DIRECTORY);
            return System.IO.Path.Combine(folder, location);
        }

        public static Task<bool> DeleteImage(string fileName)
        {
            return FileManager.DeleteFile(IMAGES_DIRECTORY, fileName);
        }

        public async Task<bool> FolderIsEmptyOrDoesntExist()
        {
            var path = await FileManager.GetLocalFilePath(_folder, string.Empty);
            // Existence is checked first because GetFileSystemEntries throws on a missing
            // directory, so a missing folder counts as empty.
            return !System.IO.Directory.Exists(path) || System.IO.Directory.GetFileSystemEntries(path).Length == 0;
        }

        public async Task<string> CreateFolderIfItDoesNotExist()
        {
            return await FileManager.CreateDirectory(_folder);
        }

        public async Task<string> WriteDebugLog(string fileName, string content)
        {
            await FileManager.WriteTextFile(_folder, fileName, content);
            // Returns the full local path of the log just written.
            return await FileManager.GetLocalFilePath(_folder, fileName);
        }

        public async Task<bool> UpdateImage(string archiveFileName)
        {
            IFileAccessService fileAccessService = DependencyService.Get<IFileAccessService>();
            // The copy puts the archive into the images folder, where the next line's Extract
            // looks for it, so the copy must come first.
            bool bCopy =  fileAccessService.CopyFile(archiveFileName, ImagesLocalPath + "/" + archiveFileName);
            bool bExtract = Compression.Extract(IMAGES_DIRECTORY, archiveFileName, IMAGES_DIRECTORY);            
            // All three results are stored before they are combined, so every step runs even after
            // an earlier failure; for example, a failed extract still deletes the archive and the
            // method returns false.
            var bDelete = await FileManager.DeleteFile(IMAGES_DIRECTORY, archiveFileName);
            return bCopy && bExtract && bDelete;
        }

        /// <summary>
        /// Deletes the file when it exists. Returns false when the file is
        /// absent or the delete fails.
        /// </summary>
        public async Task<bool> DeleteImageIfExists(string fileName)
        {
            if (await FileManager.FileExists(IMAGES_DIRECTORY, fileName))
            {
                var resultDeleteFile = await FileManager.DeleteFile(IMAGES_DIRECTORY, fileName);
                // The result of this second existence check is discarded; only the delete result
                // is returned.
                await FileManager.FileExists(IMAGES_DIRECTORY, fileName);
                return resultDeleteFile;
            }
            else
                return false;
        }

        public async Task<int> AutoUpdateImages(string updateImagesFolder)
        {
            IFileAccessService fileAccessService = DependencyService.Get<IFileAccessService>();
            // The listing runs outside the try, so its exceptions reach the caller rather than
            // yielding 0.
            IList<string> imagesFileNames = await FileManager.GetFileListInSubFolder(updateImagesFolder, "images");
            try
            {
                var platformFolder = await FileManager.CreateDirectory(updateImagesFolder);
                int countSuccessCopied = 0;
                foreach (string filename in imagesFileNames)
                {
                    string sourceFile = platformFolder + "/images/" + filename;
                    string destinationFile = ImagesLocalPath + "/" + filename;
                    if (fileAccessService.CopyFile(sourceFile, destinationFile))
                        countSuccessCopied++;
                }
                return countSuccessCopied;
            }
            catch (System.Exception)
            {
                // Any failure during copying returns 0, even when some files were already copied.
                return 0;
            }
        }

        public async Task<bool> ExtractImages(string archiveFileName)
        {
            // Unlike UpdateImage, this expects the archive to be in the images folder already and
            // copies nothing first.
            bool bExtract = Compression.Extract(IMAGES_DIRECTORY, archiveFileName, IMAGES_DIRECTORY);
            var bDelete = await FileManager.DeleteFile(IMAGES_DIRECTORY, archiveFileName);
            return bExtract && bDelete;
        }

    }
}
