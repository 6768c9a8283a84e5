using SQLite;

namespace BRINOFEN.Base.Models.Content.Albireo
{
    /// <summary>
    /// Row of the SavedCompleteArticle table: an article a user completed, with the search results
    /// saved alongside it.
    /// </summary>
    [Table("SavedCompleteArticle")]
    public class SavedCompleteArticle
    {
        [PrimaryKey]
        public string Id { get; set; }
        public int UserId { get; set; }
        public string ArticleId { get; set; }
        public string SearchResults { get; set; }
        public string SavedDate { get; set; }
        public bool Deleted { get; set; }
    }
}
