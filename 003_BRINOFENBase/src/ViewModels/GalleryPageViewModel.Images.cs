/*
 * Loads the gallery for an article and picks its starting slide. Initialize fetches the article's
 * images from the content repository and wraps each one as a GalleryImage. The wrapped list
 * replaces Items, and Position is then moved to the index of the requested image.
 */
using BRINOFEN.Base.Events;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Navigation;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels
{
    public partial class GalleryPageViewModel : BaseViewModel
    {
        public new async Task Initialize(INavigationParameters parameters)
        {
            if (parameters != null && parameters.ContainsKey("articleId"))
            {
                Items = await GetArticleImagesAsync((string)parameters["articleId"]);
            }

            // When no articleId is passed, Items is not reassigned. Position is left as it was
            // when imageId matches no item.
            if (parameters.ContainsKey("imageId"))
            {
                // Matches by Id against the current Items, so Position is a zero-based index. For
                // example, if imageId belongs to the third item, Position becomes 2.
                var imageNode = Items.FirstOrDefault(x => x.Id == (string)parameters["imageId"]);

                if (imageNode != null)
                {
                    Position = Items.IndexOf(imageNode);
                }
            }
        }

        private async Task<ObservableCollection<BRINOFEN.Base.Models.NodeBase>> GetArticleImagesAsync(string articleId)
        {
            var images = await _contentRepository.GetArticleImagesAsync(articleId);

            ObservableCollection<BRINOFEN.Base.Models.NodeBase> galleryImages = new ObservableCollection<BRINOFEN.Base.Models.NodeBase>();

            foreach (var image in images)
            {
                // Each entry carries only its Id plus the shared repository, event aggregator and
                // device info. The order follows the repository's result, which is the order
                // Position indexes into.
                galleryImages.Add(new BRINOFEN.Base.Models.Content.GalleryImage(_contentRepository, _eventAggregator, _deviceInfo) 
                { 
                    Id = image.Id 
                });
            }

            return galleryImages;
        }
    }
}
