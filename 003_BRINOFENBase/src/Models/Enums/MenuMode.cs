namespace BRINOFEN.Base.Models.Enums
{
    /// <summary>
    /// Enum MenuMode
    /// </summary>
    public enum MenuMode
    {
        /// <summary>
        /// The root
        /// </summary>
        Root,
        /// <summary>
        /// The folder content
        /// </summary>
        FolderContent
    }
}
