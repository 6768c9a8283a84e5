using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Navigation;

namespace BRINOFEN.Base.ViewModels.MyProfile
{
    /// <summary>
    /// The VALMEMEX member sign-in popup; it names the pages a member is sent to after signing in.
    /// </summary>
    public class ValmemexMemberLoginPopupPageViewModel : BaseViewModel
    {
        public const string ACCESS_DENIED_PAGE_NAME = "AccessDeniedPopupPage";
        public const string CPD_START_PAGE_NAME = "CpdStartPopupPage";

        public ValmemexMemberLoginPopupPageViewModel(INavigationService navigationService) : base(navigationService)
        {
        }
    }
}
