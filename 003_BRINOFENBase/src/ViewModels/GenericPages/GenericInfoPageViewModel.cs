#region

using System.Threading.Tasks;
using BRINOFEN.Base.Models.Content.Segment;
using BRINOFEN.Base.Settings;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Navigation;
using Prism.Services;
using Rg.Plugins.Popup.Extensions;

#endregion

namespace BRINOFEN.Base.ViewModels.GenericPages
{
    public class GenericInfoPageViewModel : BaseViewModel
    {
        public async Task BackAction(string link)
        {
            // Any link holding "mailto" goes back to the previous page with it as a contactSupport
            // parameter; every other link opens in the web page.
            if (link.Contains("mailto"))
            {
                var navParam = new NavigationParameters($"contactSupport={link}"); 
                await _navigationService.GoBackAsync(navParam);
            }
            else
            {
                var navParam = new NavigationParameters($"url={link}");
                await _navigationService.NavigateAsync("ExternalWebContentPage", navParam);
                // Popups are cleared only after navigating, so the info popup does not stay above
                // the web page.
                await _navigationService.ClearPopupStackAsync();
            }
        }

        public async Task OkTapped()
        {
            await _navigationService.GoBackAsync();
        }
    }
}
