/*
 * Reports internet access from Xamarin.Essentials' Connectivity. The async method wraps the same
 * synchronous check in a completed task.
 */
using System.Threading.Tasks;
using BRINOFEN.Base.Services.Interfaces;
using Xamarin.Essentials;
using Xamarin.Forms;

[assembly: Dependency(typeof(JALBEREX.Droid.NetworkService))]
namespace JALBEREX.Droid
{
    /// <summary>
    /// Reports whether the phone has internet access.
    /// </summary>
    public class NetworkService : INetworkService
    {
        public bool IsConnected()
        {
            // Only full internet access counts, so local or constrained access gives false.
            return Connectivity.NetworkAccess == NetworkAccess.Internet;
        }

        public Task<bool> IsOnlineAsync()
        {
            return Task.FromResult(IsConnected());
        }
    }
}
