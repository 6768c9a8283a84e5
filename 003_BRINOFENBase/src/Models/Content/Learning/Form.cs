/*
 * SQLite row in table Form keyed by Id, holding a form type, a name and its questions as one
 * string.
 */
using SQLite;

namespace BRINOFEN.Base.Models.Content.Learning
{
    [Table("Form")]
    public class Form : IContentNode
    {
        [PrimaryKey]
        public string Id { get; set; }
        public string FormType { get; set; }
        public string Questions { get; set; }
        public string Name { get; set; }

    }
}
