using BRINOFEN.Base.Models.Enums;

namespace BRINOFEN.Base.Models.Menu
{
    /// <summary>
    /// One header row of the side menu: a root, folder, group or article.
    /// </summary>
    public class MenuCategory
    {
        public string Id { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Group name shared by the folders folded into this row; empty for other rows.
        /// </summary>
        public string Group { get; set; }

        public MenuItemType MenuItemType { get; set; }

        public bool IsMasterFolder { get; set; }
    }
}
