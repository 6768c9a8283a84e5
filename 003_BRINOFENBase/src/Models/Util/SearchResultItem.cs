namespace BRINOFEN.Base.Models.Util
{
    /// <summary>
    /// One row of the search page's results: the article's node id (opened on tap) and its title.
    /// </summary>
    public class SearchResultItem
    {
        public string Id { get; set; }
        public string Title { get; set; }
    }
}
