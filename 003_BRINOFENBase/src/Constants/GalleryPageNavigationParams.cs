namespace BRINOFEN.Base.Constants
{
    /// <summary>
    /// Navigation parameter keys of the gallery page (the carousel passes articleId and imageId).
    /// </summary>
    public static class GalleryPageNavigationParams
    {
        public const string ARTICLE_ID = "articleId";
    }
}
