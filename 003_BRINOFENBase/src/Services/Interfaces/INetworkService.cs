using System.Threading.Tasks;

namespace BRINOFEN.Base.Services.Interfaces
{
    /// <summary>
    /// Class INetworkService.
    /// </summary>
    public interface INetworkService
    {
        /// <summary>
        /// Determines whether this instance is connected.
        /// </summary>
        /// <returns><c>true</c> if this instance is connected; otherwise, <c>false</c>.</returns>
        bool IsConnected();

        Task<bool> IsOnlineAsync();
    }
}
