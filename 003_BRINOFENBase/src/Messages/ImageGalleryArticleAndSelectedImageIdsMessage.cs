/*
 * Pairs an article id with one selected image id, visible only inside this assembly.
 */
namespace BRINOFEN.Base.Messages
{
    internal class ImageGalleryArticleAndSelectedImageIdsMessage
    {
        public string ArticleId { get; set; }
        public string SelectedImageId { get; set; }
    }
}
