using System;

namespace BRINOFEN.Base.Models.Structure
{
    /// <summary>
    /// Row of the Structure table: places node NodeId (a row of table TableName) under ParentId.
    /// NodeName, NodeIsMasterFolder, IsDownloaded and Name are filled only by queries that select
    /// them from the node's own table (often through an alias).
    /// </summary>
    public class Structure : IContentNode
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string NodeId { get; set; }
        public string TableName { get; set; }
        public string NodePublishedDate { get; set; }
        public string ShareLink { get; set; }
        public string Group { get; set; }

        public string Name { get; set; }
        public string NodeName { get; set; }
        public bool NodeIsMasterFolder { get; set; }
        public bool IsDownloaded { get; set; }

        public DateTime NodePublishedDateTime => DateText.Parse(NodePublishedDate);
    }
}
