/*
 * A view model for a generic information page that shows a title, a message and up to two action
 * buttons. All of these come from navigation parameters read in OnNavigatingTo. Each property
 * raises change notification through SetProperty, so bindings update when the page is filled. When
 * an action is tapped, BackAction routes its link: mailto links return to the previous page, and
 * any other link opens ExternalWebContentPage.
 */
#region

using System.Threading.Tasks;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Navigation;
using Prism.Plugin.Popups;
using Prism.Services;
using Rg.Plugins.Popup.Extensions;

#endregion

namespace BRINOFEN.Base.ViewModels.GenericPages
{
    public class GenericInfoPageViewModel : BaseViewModel
    {
        string _message;
        bool _hasPrimaryAction;
        string _primaryActionTitle;
        string _primaryActionParameter;
        bool _hasSecondaryAction;
        string _secondaryActionTitle;
        string _secondaryActionParameter;

        public GenericInfoPageViewModel(INavigationService navigationService) : base(navigationService)
        {
        }

        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        public bool HasPrimaryAction
        {
            get => _hasPrimaryAction;
            set => SetProperty(ref _hasPrimaryAction, value);
        }

        public string PrimaryActionTitle
        {
            get => _primaryActionTitle;
            set => SetProperty(ref _primaryActionTitle, value);
        }

        public string PrimaryActionParameter
        {
            get => _primaryActionParameter;
            set => SetProperty(ref _primaryActionParameter, value);
        }

        public bool HasSecondaryAction
        {
            get => _hasSecondaryAction;
            set => SetProperty(ref _hasSecondaryAction, value);
        }

        public string SecondaryActionTitle
        {
            get => _secondaryActionTitle;
            set => SetProperty(ref _secondaryActionTitle, value);
        }

        public string SecondaryActionParameter
        {
            get => _secondaryActionParameter;
            set => SetProperty(ref _secondaryActionParameter, value);
        }

        /// <summary>
        /// Takes what the sender passes: "key_title", "key_message" and the optional primary and
        /// secondary actions (a title, and the link BackAction follows).
        /// </summary>
        public override void OnNavigatingTo(INavigationParameters parameters)
        {
            // Only the title falls back to an empty string; the message and action texts stay null
            // when absent, and a missing flag reads as false, so an action is hidden unless the
            // sender sets its flag.
            Title = parameters.GetValue<string>("key_title") ?? string.Empty;
            Message = parameters.GetValue<string>("key_message");
            HasPrimaryAction = parameters.GetValue<bool>("HasPrimaryAction");
            PrimaryActionTitle = parameters.GetValue<string>("PrimaryActionTitle");
            PrimaryActionParameter = parameters.GetValue<string>("PrimaryActionParameter");
            HasSecondaryAction = parameters.GetValue<bool>("HasSecondaryAction");
            SecondaryActionTitle = parameters.GetValue<string>("SecondaryActionTitle");
            SecondaryActionParameter = parameters.GetValue<string>("SecondaryActionParameter");
        }

        public async Task BackAction(string link)
        {
            // The check is a case-sensitive substring match, so any link containing "mailto" takes
            // this branch.
            if (link.Contains("mailto"))
            {
                // The link goes back as the contactSupport parameter, so the previous page decides
                // how to open it.
                var navParam = new NavigationParameters($"contactSupport={link}"); 
                await _navigationService.GoBackAsync(navParam);
            }
            else
            {
                // The link is placed unchanged into the url parameter that ExternalWebContentPage
                // receives.
                var navParam = new NavigationParameters($"url={link}");
                await _navigationService.NavigateAsync("ExternalWebContentPage", navParam);
                // Open popups are cleared only after the web page navigation has been awaited.
                await _navigationService.ClearPopupStackAsync();
            }
        }

        /// <summary>
        /// Closes the page without passing anything back.
        /// </summary>
        public async Task OkTapped()
        {
            await _navigationService.GoBackAsync();
        }
    }
}
