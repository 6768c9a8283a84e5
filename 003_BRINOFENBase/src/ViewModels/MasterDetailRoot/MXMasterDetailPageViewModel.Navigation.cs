using System;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Forms;

using BRINOFEN.Base.Models.Profile;
using System.Threading.Tasks;

namespace BRINOFEN.Base.ViewModels.MasterDetailRoot
{
    public partial class MXMasterDetailPageViewModel : BaseViewModel
	{
        /// <summary>
        /// Handles navigation for the master-detail root. The two content handlers open
        /// MasterCarousel inside BaseNavigationPage and pass node details as a query-style
        /// parameter string. Logout sends a user who has no current account or is not authorized to
        /// a login page, unless the content is free.
        /// </summary>
        async Task ContentNodeNavigation(ContentNavigationMessage message)
        {
            // The pairs are joined with '&' into key=value form; this variant sends nodeGroupName,
            // while the position variant sends positionNodeId instead.
            NavigationParameters carouselParameters =
                new NavigationParameters("nodeId=" + message.NodeId +
                                         "&nodeTitle=" + message.NodeTitle +
                                         "&nodeGroupName=" + message.NodeGroupName);

            await _navigationService.NavigateAsync("BaseNavigationPage/MasterCarousel", carouselParameters);
        }

        async Task ContentNodeNavigationWithPosition(ContentNavigationAndPositionMessage message)
        {
            NavigationParameters carouselParameters =
                new NavigationParameters("nodeId=" + message.NodeId +
                                         "&nodeTitle=" + message.NodeTitle +
                                         "&positionNodeId=" + message.NodeIdForPosition);

            await _navigationService.NavigateAsync("BaseNavigationPage/MasterCarousel", carouselParameters);
        }

        async Task Logout(bool isFreeContent)
        {
            var user = MXRepo.Repository.GetCurrentUser();

            // Navigation happens only when the content is not free and there is no authorized
            // user; otherwise the current page stays.
            if ((user is null || !user.IsAuthorized) && !isFreeContent)
            {
                // The SupportInAppPurchases resource must be defined as a bool; it decides which
                // of the two login pages opens.
                if ((bool) Application.Current.Resources["SupportInAppPurchases"])
                    await _navigationService.NavigateAsync("LoginWithInAppPurchasePage");
                else
                    await _navigationService.NavigateAsync("LoginPage");
            }
        }
    }
}
