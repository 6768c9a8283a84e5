/*
 * Edits the current user's profile. The constructor loads the user from the repository, or creates
 * a fresh AppUser when none is stored, and the view edits User through binding. Saving writes the
 * user back, updates the content timestamp, logs a navigation analytics event and closes the page.
 * Closing always goes back with key_update_user, which says whether a save happened.
 */
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Commands;
using Prism.Navigation;
using System;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.Auxiliary.User
{
    public class EditProfilePageViewModel : BaseViewModel
    {
        public const string PAGE_NAME = "EditProfilePage";

        readonly Repository _contentRepository;
        private readonly IAnalytics analytics;
        #region -- Public properties --
        public DelegateCommand SaveUserInfo { get; set; }
        public DelegateCommand ClosePage { get; set; }

        private AppUser _user;
        public AppUser User { get => _user; set => SetProperty(ref _user, value); }

        /// <summary>
        /// Stays false until a save, so closing without saving reports key_update_user as false.
        /// </summary>
        private bool _userIsUpdated;

        /// <summary>
        /// Exposed as MinDate for binding and starts at 1 January 1900.
        /// </summary>
        private DateTime _minDate = new DateTime(1900, 1, 1);

        private string CurrentUserId;

        public DateTime MinDate { get => _minDate; set => SetProperty(ref _minDate, value); }
        #endregion

        #region -- Overrides --
        public EditProfilePageViewModel(INavigationService navigationService,Repository contentRepository, IAnalytics analytics) : base(navigationService)
        {
            _contentRepository = contentRepository;
            this.analytics = analytics;
            Title = (string)Application.Current.Resources["editProfilePageTitle"];
            SaveUserInfo = new DelegateCommand(DoSaveUserInfo);
            ClosePage = new DelegateCommand(DoClosePageAsync);

            CurrentUserId = _contentRepository.GetCurrentUserId();

            User = _contentRepository.GetUserForUserId(CurrentUserId);
            if (User == null)
            {
                // After construction User is never null, even when the repository has no user for
                // the current id.
                User = new AppUser();
            }

        }
        #endregion
        private void DoClosePageAsync()
        {
            var navParams = new NavigationParameters { { "key_update_user", _userIsUpdated } };
            _navigationService.GoBackAsync(navParams);
        }

        private void DoSaveUserInfo()
        {
            // Set before closing so that the navigation parameter carries true.
            _userIsUpdated = true;
            _contentRepository.SaveUserInfo(User);
            _contentRepository.UpdateUserContentTimeStamp(User.Id);
            PushEvent();
            DoClosePageAsync();
        }

        private void PushEvent()
        {
            AnalyticsEvent analyticsEvent = new AnalyticsEvent()
            {
                Key = "edit_profile",
                Value = "edit_profile",
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };

            // Goes through PushNavigationEvent rather than PushEvent.
            analytics.PushNavigationEvent(analyticsEvent);
        }

    }
}
