namespace BRINOFEN.Base.Services.Interfaces
{
    /// <summary>
    /// Interface IBaseUrl
    /// </summary>
    public interface IBaseUrl
    {
        /// <summary>
        /// Gets the base URL.
        /// </summary>
        /// <returns>System.String.</returns>
        string Get();
    }
}
