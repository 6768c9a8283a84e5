namespace BRINOFEN.Base.Models.ContentPage
{
    /// <summary>
    /// One reference of an article, as plain text and as HTML.
    /// </summary>
    public class Reference
    {
        public string PlainTextResource { get; set; }
        public string HtmlResource { get; set; }
    }

    /// <summary>
    /// Navigation parameter keys of the content pages.
    /// </summary>
    public static class NavParamKeys
    {
        /// <summary>The id of a ContentReference row.</summary>
        public const string ReferencesParamId = "referencesParamId";
    }
}
