/*
 * Returns to the root carousel by absolute Prism navigation, which replaces the page stack,
 * passing the lower-cased RootParentId app resource as nodeId.
 */
using System;

using System.Threading.Tasks;

using Xamarin.Forms;

using Prism.Navigation;

namespace BRINOFEN.Base.Models.Content.BackCovers
{
    public partial class BackCover : NodeBase
    {
        public async Task NavigateHome()
        {
            await _navigationService.NavigateAsync("/MXMasterDetailPage/BaseNavigationPage/MasterCarousel?nodeId=" + ((string)App.Current.Resources["RootParentId"]).ToLower());
        }
    }
}
