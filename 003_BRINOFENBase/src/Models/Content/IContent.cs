namespace BRINOFEN.Base.Models.Content
{
    /// <summary>
    /// Class IContent
    /// </summary>
    public interface IContent
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is free content.
        /// </summary>
        /// <value><c>true</c> if this instance is free content; otherwise, <c>false</c>.</value>
        bool IsFreeContent { get; set; }
    }
}
