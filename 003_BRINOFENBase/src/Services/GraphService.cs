using BRINOFEN.Base.Services.Interfaces;

namespace BRINOFEN.Base.Services
{
    /// <summary>
    /// The graph sync service that the app registers; nothing calls it.
    /// </summary>
    public class GraphService : IGraphSyncService
    {
    }
}
