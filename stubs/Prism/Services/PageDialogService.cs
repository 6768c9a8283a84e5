// Stand-in for Prism.Forms: IPageDialogService. Alerts and action sheets are shown through
// Application.Current.MainPage.DisplayAlert / DisplayActionSheet; Xamarin.Forms then sends its
// "Xamarin.SendAlert" / "Xamarin.ShowActionSheet" messages, which the screen answers.
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Prism.Services
{
    /// <summary>
    /// This stub declares only these string overloads; Prism's interface also has a
    /// DisplayActionSheetAsync that takes IActionSheetButton values.
    /// </summary>
    public interface IPageDialogService
    {
        Task DisplayAlertAsync(string title, string message, string cancelButton);
        Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton);
        Task<string> DisplayActionSheetAsync(string title, string cancelButton, string destroyButton, params string[] otherButtons);
    }

    public class PageDialogService : IPageDialogService
    {
        public Task DisplayAlertAsync(string title, string message, string cancelButton)
        {
            return Application.Current.MainPage.DisplayAlert(title, message, cancelButton);
        }

        public Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton)
        {
            return Application.Current.MainPage.DisplayAlert(title, message, acceptButton, cancelButton);
        }

        public Task<string> DisplayActionSheetAsync(string title, string cancelButton, string destroyButton, params string[] otherButtons)
        {
            return Application.Current.MainPage.DisplayActionSheet(title, cancelButton, destroyButton, otherButtons);
        }
    }
}
