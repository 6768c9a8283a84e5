namespace BRINOFEN.Base.Models.Templates
{
    /// <summary>
    /// One item a list widget shows (CarouselViewWidget, CollectionViewWidget): a folder or an
    /// article with its cover, texts and level, bound by name in the item templates.
    /// </summary>
    public class TemplateWidgetNode
    {
        public string Id { get; set; }
        /// <summary>0 for a folder (an issue), 1 for an article.</summary>
        public int LevelIdentifier { get; set; }
        public string Title { get; set; }
        public string SubTitle { get; set; }
        public string ImagePath { get; set; }
        public string PublishedDate { get; set; }
        /// <summary>The name of the folder the item belongs to.</summary>
        public string ParentName { get; set; }
        public bool IsDownloaded { get; set; }
    }
}
