// Stand-in for Prism.Plugin.Popups: ClearPopupStackAsync, which closes every popup. Each closed
// popup gets OnNavigatedFrom and the page that shows again gets OnNavigatedTo, with the
// parameters. (Navigating to a popup page and going back from one is done by
// Prism.Navigation.PageNavigationService.)
using System;
using System.Linq;
using System.Threading.Tasks;
using Prism.Navigation;
using Rg.Plugins.Popup.Services;

namespace Prism.Plugin.Popups
{
    public static class PopupNavigationExtensions
    {
        public static async Task<INavigationResult> ClearPopupStackAsync(this INavigationService navigationService,
            INavigationParameters parameters = null, bool animated = true)
        {
            try
            {
                parameters = parameters ?? new NavigationParameters();
                var popups = PopupNavigation.Instance.PopupStack.Reverse().ToList();
                if (popups.Count == 0)
                    return new NavigationResult();

                foreach (var popup in popups)
                {
                    await PageNavigationService.RemovePopupQuietly(popup, animated);
                    PageUtilities.OnNavigatedFrom(popup, parameters);
                }
                PageUtilities.OnNavigatedTo(PageUtilities.VisiblePage(), parameters);
                return new NavigationResult();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"[Prism] ClearPopupStackAsync failed: {e.Message}");
                return new NavigationResult(e);
            }
        }
    }
}
