// Stand-in for Rg.Plugins.Popup: PopupPage, a page shown above the app's pages (on the popup
// stack, see PopupNavigation) rather than pushed onto a NavigationPage.
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
    }
}
