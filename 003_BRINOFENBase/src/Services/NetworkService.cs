/*
 * Reports connectivity by asking the platform's INetworkService, resolved through
 * DependencyService.
 */
using BRINOFEN.Base.Services.Interfaces;
using Xamarin.Forms;

namespace BRINOFEN.Base.Services
{
    public class NetworkService
    {
        public static bool CheckNetworkStatus()
        {
            return DependencyService.Get<INetworkService>().IsConnected();
        }
    }
}
