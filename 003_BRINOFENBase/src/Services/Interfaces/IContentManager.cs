namespace BRINOFEN.Base.Services.Interfaces
{
    /// <summary>
    /// Marks the content download and update service.
    /// </summary>
    public interface IContentManager
    {
    }
}
