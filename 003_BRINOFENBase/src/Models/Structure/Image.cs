using SQLite;

namespace BRINOFEN.Base.Models.Structure
{
    /// <summary>
    /// Row of the Image table. Location is the image's file name (or a web address); ParentId is
    /// the node the image belongs to.
    /// </summary>
    public class Image : IContentNode
    {
        [PrimaryKey]
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string Location { get; set; }
        public string Caption { get; set; }
    }
}
