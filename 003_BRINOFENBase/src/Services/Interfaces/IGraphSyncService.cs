namespace BRINOFEN.Base.Services.Interfaces
{
    /// <summary>
    /// Marks the graph sync service that the app registers; nothing calls it.
    /// </summary>
    public interface IGraphSyncService
    {
    }
}
