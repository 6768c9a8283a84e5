/*
 * SQLite row in table ContentReferences that links a parent node to a referenced id, together with
 * its text.
 */
using SQLite;

namespace BRINOFEN.Base.Models.Content
{
    [Table("ContentReferences")]
    internal class ContentReference : IContentNode
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string ReferenceId { get; set; }
        public string Text { get; set; }
    }
}
