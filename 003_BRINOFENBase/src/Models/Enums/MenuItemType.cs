namespace BRINOFEN.Base.Models.Enums
{
    /// <summary>
    /// Enum MenuItemType
    /// </summary>
    public enum MenuItemType
    {
        /// <summary>
        /// The multiple publications parent
        /// </summary>
        MultiplePublicationsParent,
        /// <summary>
        /// The folder
        /// </summary>
        Folder,
        /// <summary>
        /// The group
        /// </summary>
        Group,
        /// <summary>
        /// The article HTML
        /// </summary>
        ArticleHtml,
        /// <summary>
        /// The template proxy
        /// </summary>
        TemplateProxy,
        /// <summary>
        /// A publication under the multiple publications parent
        /// </summary>
        Publication
    }
}
