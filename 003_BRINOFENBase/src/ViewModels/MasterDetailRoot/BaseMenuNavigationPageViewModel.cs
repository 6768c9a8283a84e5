/*
 * Menu navigation page view model that only passes the navigation service on to BaseViewModel.
 */
using Prism.Events;
using Prism.Navigation;
using Xamarin.Essentials;
using Xamarin.Forms.Internals;

namespace BRINOFEN.Base.ViewModels.MasterDetailRoot
{
    public class BaseMenuNavigationPageViewModel : BaseViewModel
        {
            public BaseMenuNavigationPageViewModel(INavigationService navigationService) : base(navigationService)
            {
            }
        }
}
