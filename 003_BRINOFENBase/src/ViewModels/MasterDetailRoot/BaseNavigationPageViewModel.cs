/*
 * Navigation page view model that only hands the navigation service to BaseViewModel.
 */
using Prism.Navigation;

namespace BRINOFEN.Base.ViewModels.MasterDetailRoot
{
    public class BaseNavigationPageViewModel : BaseViewModel
    {
        public BaseNavigationPageViewModel(INavigationService navigationService) : base(navigationService)
        {
        }
    }
}
