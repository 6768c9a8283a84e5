namespace BRINOFEN.Base.Models
{
    /// <summary>
    /// StyleProperties JSON of the hero widgets (HeroFullWidth, ArticleHeroWidget): the static
    /// title above the cover and the colours (hex strings) of its texts.
    /// </summary>
    public class HeroFullWidthSettings
    {
        public string StaticTitleText { get; set; }
        public string StaticTitleColor { get; set; }
        public string StaticTitleUderlineColor { get; set; }
        public string FolderTitleColor { get; set; }
        public string SubtitleColor { get; set; }
    }
}
