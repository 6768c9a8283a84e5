using Xamarin.Forms;
using BRINOFEN.Base.Services;

namespace BRINOFEN.Base
{
    /// <summary>
    /// Where the app keeps its state on the device.
    /// </summary>
    public static class StateManager
    {
        /// <summary>
        /// The full path of the folder that holds the downloaded images.
        /// </summary>
        public static string GetImageDirectory()
        {
            return DependencyService.Get<IFileAccessService>().GetLocalFilePath(ImageHandler.IMAGES_DIRECTORY);
        }
    }
}
