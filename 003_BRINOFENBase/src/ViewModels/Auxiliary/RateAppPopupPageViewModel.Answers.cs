/*
 * Handles the two answers to the rate-the-app popup. Declining stores the current UTC time as a
 * string under the declined settings key. Accepting opens the platform's store page and stores the
 * time under the success key. Both answers then close the popup by navigating back.
 */
using System;
using System.Threading.Tasks;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;


namespace BRINOFEN.Base.ViewModels.Auxiliary
{
    public partial class RateAppPopupPageViewModel : BaseViewModel
    {
        public async Task OnDeclined()
        {
            await _contentRepository.SetSettingsKeyAndValue(MXConstants.RATE_APP_DECLINED, DateTime.UtcNow.ToString());
            await _navigationService.GoBackAsync();
            
        }

        public async Task OnYes()
        {
            // On iOS the review page opens for the app id read from the application resources;
            // every other platform opens the store listing for a fixed identifier.
            if(Device.RuntimePlatform == "iOS")
                Plugin.StoreReview.CrossStoreReview.Current.OpenStoreReviewPage((string)Application.Current.Resources["AppleId"]);
            else
                Plugin.StoreReview.CrossStoreReview.Current.OpenStoreListing("com.example.journalreader");

            await _contentRepository.SetSettingsKeyAndValue(MXConstants.RATE_APP_SUCCESS, DateTime.UtcNow.ToString());

            await _navigationService.GoBackAsync();
        }
    }
}
