/*
 * SQLite row in table UserContent keyed by Id. It holds a user's content for an article, with its
 * type, name, update date as text and a deleted flag. The ContentIdentifier and ContentAsString
 * properties are marked Ignore and are not stored.
 */
using SQLite;

namespace BRINOFEN.Base.Models.Content.Learning
{
    [Table("UserContent")]
    public class UserContent : IContentNode
    {
        private string _id;

        [PrimaryKey]
        public string Id
        {
            get => _id;
            // Precondition: the value must not be null, since ToString is called on it.
            set => _id = value.ToString();
        }
        public string ArticleId { get; set; }
        public string UserId { get; set; }
        public string CpdGuid { get; set; }
        public string ContentType { get; set; }
        public string Content { get; set; }
        public string Name { get; set; }
        public string UpdateDate { get; set; }
        public bool Deleted { get; set; }

        [Ignore]
        public string ContentIdentifier { get; set; }
        [Ignore]
        public string ContentAsString { get; set; }
    }
}
