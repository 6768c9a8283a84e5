/*
 * Runs the login page for two login types, member and subscriber. DoSelectLoginType switches the
 * field labels and flags. DoLogin checks the connection, shows a loading indicator and calls the
 * repository for the selected type; a subscriber's email is first checked against a master table.
 * A successful response is saved and passed to OnSuccess, which routes to an access-denied page, a
 * CPD-start page, or OnLogin. OnLogin publishes refresh events, navigates back and caches saved
 * search results. Analytics receive a success or failure event, a login-type event and user
 * properties along the way.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BRINOFEN.Base.Constants;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Models.Auth;
using BRINOFEN.Base.Models.Content.Albireo;
using BRINOFEN.Base.Models.Response;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MyProfile;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.MasterDetailRoot 
{
    public partial class LoginPageViewModel : BaseViewModel
    {
        public const string PAGE_NAME = "LoginPage";
        /// <summary>
        /// DoSelectLoginType compares its parameter with these two strings, and the constructor
        /// selects the member type first.
        /// </summary>
        private static string LOGIN_TYPE_VALMEMEX = "valmemex";
        private static string LOGIN_TYPE_SUBSCRIBER = "sub";
        /// <summary>
        /// Labels for the two input fields. The member type shows membership number and surname,
        /// and any other type shows email and password.
        /// </summary>
        private const string FIELD_NAME_VALMEMEX = "Membership Number";
        private const string FIELD_NAME_SURNAME = "Surname";
        private const string FIELD_NAME_EMAIL = "Email";
        private const string FIELD_NAME_PASSWORD = "Password";

        private string _credentialOne;
        public string CredentialOne
        {
            get => _credentialOne;
            set => SetProperty(ref _credentialOne, value);
        }

        private string _credentialTwo;
        public string CredentialTwo
        {
            get => _credentialTwo;
            set => SetProperty(ref _credentialTwo, value);
        }

        private bool _isValmemexMember;
        public bool IsValmemexMember
        {
            get => _isValmemexMember;
            set => SetProperty(ref _isValmemexMember, value);
        }

        private bool _isSubscriber;

        private string _firstLoginFieldName;
        public string FirstLoginFieldName
        {
            get => _firstLoginFieldName;
            set => SetProperty(ref _firstLoginFieldName, value);
        }

        private string _secondLoginFieldName;
        public string SecondLoginFieldName
        {
            get => _secondLoginFieldName;
            set => SetProperty(ref _secondLoginFieldName, value);
        }

        public bool IsSubscriber
        {
            get => _isSubscriber;
            set => SetProperty(ref _isSubscriber, value);
        }

        private bool _secondFieldIsPassword;
        public bool SecondFieldIsPassword
        {
            get => _secondFieldIsPassword;
            set => SetProperty(ref _secondFieldIsPassword, value);
        }

        private bool _canLogin;

        public bool CanLogin
        {
            get => _canLogin;
            set => SetProperty(ref _canLogin, value);
        }

        public DelegateCommand<string> SelectLoginType { get; set; }
        public DelegateCommand Login { get; set; }
        public DelegateCommand ClosePage { get; set; }

        private readonly Repository _contentRepository;
        private readonly IEventAggregator _eventAggregator;
        private readonly IAnalytics _analytics;
        private readonly INetworkService networkService;
        private readonly IErrorLog _errorLog;
        private readonly IPageDialogService _dialogService;

        public LoginPageViewModel(
            INavigationService navigationService,
            Repository contentRepository,
            IEventAggregator eventAggregator,
            IAnalytics analytics,
            INetworkService networkService,
            IPageDialogService dialogService,
            IErrorLog errorLog) : base(navigationService)
        {
            _contentRepository = contentRepository;
            _eventAggregator = eventAggregator;
            _analytics = analytics;
            this.networkService = networkService;
            _errorLog = errorLog;
            _dialogService = dialogService;

            SelectLoginType = new DelegateCommand<string>(DoSelectLoginType);
            Login = new DelegateCommand(DoLogin);
            ClosePage = new DelegateCommand(DoClosePage);
            // Runs the selection logic at construction, so the form opens in member mode with the
            // Membership Number and Surname labels.
            SelectLoginType.Execute(LOGIN_TYPE_VALMEMEX);

            CanLogin = true;
        }
        #region command actions
        private async void DoClosePage()
        {
            // The carousel event is published only after the back navigation has completed.
            await _navigationService.GoBackAsync();
            _eventAggregator.GetEvent<SetCarouselPositionByIndexEvent>().Publish(0);
        }

        /// <summary>
        /// Errors are shown through ShowAlert and the exception path only logs. The loading
        /// indicator is always dismissed in the finally block.
        /// </summary>
        private async void DoLogin()
        {
            // The connection check runs before the indicator is fetched, so no indicator is shown
            // when offline.
            if (!networkService.IsConnected())
            {
                ShowAlert(AppConstant.ALERT_TITLE_NO_CONNECTION, AppConstant.MESSAGE_INTERNET_ACCESS);
                return;
            }

            ILoadingIndicator indicator = null;
            try
            {
                // DependencyService may return null when no implementation is registered, hence
                // the null-conditional Show and Dismiss.
                indicator = DependencyService.Get<ILoadingIndicator>();
                indicator?.Show();

                if (IsValmemexMember)
                {
                    // CredentialOne and CredentialTwo carry the membership number and surname
                    // here, matching the labels set by DoSelectLoginType.
                    var response = await _contentRepository.CheckMemberStatusAsync(CredentialOne, CredentialTwo);
                    if (response.IsSuccess)
                    {
                        SaveNewUserData(response.Result, response.UserStatus);
                        // SaveNewUserData runs before OnSuccess and PushEvent. OnSuccess is async
                        // void and is not awaited, so DoLogin continues, and may dismiss the
                        // indicator, while OnSuccess's navigation is still pending.
                        OnSuccess(response.Result);
                        PushEvent(true);
                    }
                    else
                    {
                        ShowAlert(AppConstant.ALERT_TITLE_ERROR, response.ErrorMessage);
                        PushEvent(false);
                    }

                }
                else if (IsSubscriber) //subscriber login
                {
                    // CredentialOne holds the email address in subscriber mode. A failed lookup
                    // returns early, which skips PushTypeEvent, though the finally block still
                    // dismisses the indicator.
                    bool isValidUserId = await datahub.DataHub.GetMatchingUserFromMasterTableAsync(CredentialOne);

                    if (!isValidUserId) //UserId = Email address
                    {
                        ShowAlert(AppConstant.ALERT_TITLE_ERROR, AppConstant.MESSAGE_RECORD_NOT_FOUND);
                        PushEvent(false);
                        return;
                    }

                    var response = await _contentRepository.LoginSubscriberAsync(CredentialOne, CredentialTwo);
                    if (response.IsSuccess)
                    {
                        SaveNewUserData(response.Result, response.UserStatus);
                        OnSuccess(response.Result);
                        PushEvent(true);
                    }
                    else
                    {
                        ShowAlert(AppConstant.ALERT_TITLE_ERROR, response.ErrorMessage);
                        PushEvent(false);
                    }
                }

                // Reached after either branch, and also when neither flag is set. In that case it
                // is the only action and reports "subscriber_login".
                PushTypeEvent();
            }
            catch (Exception e)
            {
                _errorLog.LogMessage($"Failed to login, reason: {e.Message}");
            }
            finally
            {
                indicator?.Dismiss();
            }
        }

        private void ShowAlert(string title, string message)
        {
            // Alerts go to the first entry of the modal stack when one exists, otherwise to the
            // main page. DisplayAlert is not awaited.
            var currentPage = Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.FirstOrDefault() ??
                  Xamarin.Forms.Application.Current.MainPage;

            currentPage.DisplayAlert(title, message, "Ok");
        }

        private void SaveNewUserData(AuthResponse authResponse, UserStatusResponse userStatus)
        {
            _contentRepository.SaveNewUserData(authResponse);
            // The response's CreationDate is what gets stored as the active CPD cycle year.
            _contentRepository.SaveActiveUserCPDCycleYear(userStatus.CreationDate);

            // Tags analytics with the member user id and login type returned by the status call.
            PushUserProperty(userStatus.MemberUserId, userStatus.LoginType);
        }
        #endregion


        #region popup navigation

        private async Task OnAccessDeniedAsync(AuthResponse authResponse)
        {
            // Passes the four response flags under the access-denied keys for the target page to
            // read.
            await _navigationService.NavigateAsync(ValmemexMemberLoginPopupPageViewModel.ACCESS_DENIED_PAGE_NAME, new NavigationParameters
            {
                {Constant.AccessDeniedKeys.SUBSCRIPTION_EXPIRED, authResponse.SubscriptionEnded},
                {Constant.AccessDeniedKeys.END_DATE_EXISTS, authResponse.CpdEndDateExists},
                {Constant.AccessDeniedKeys.DETAILS_NOT_PROVIDED, authResponse.DetailsNotProvided},
                {Constant.AccessDeniedKeys.GOLD_MEMBER, authResponse.GoldMember}
            });
        }

        private async Task OnCpdStartAsync()
        {
            await _navigationService.NavigateAsync(ValmemexMemberLoginPopupPageViewModel.CPD_START_PAGE_NAME);
        }
        #endregion

        #region private actions

        private async void OnSuccess(AuthResponse authResponse)
        {
            // The denial checks come first. A response with both SubscriptionEnded and
            // CpdStartDateExists set opens the access-denied page, not the CPD-start page.
            // GoldMember is forwarded but plays no part in the routing.
            if (authResponse.Success)
            {
                if (authResponse.SubscriptionEnded || authResponse.DetailsNotProvided || authResponse.CpdEndDateExists)
                    await OnAccessDeniedAsync(authResponse);
                else if (authResponse.CpdStartDateExists)
                    await OnCpdStartAsync();
                else
                    OnLogin();
            }
            else
                OnError(authResponse.ErrorMessage);
        }

        private async void OnError(string error)
        {
            // Uses the injected dialog service, whereas ShowAlert writes to the current page
            // directly.
            await this.
                _dialogService.DisplayAlertAsync("Error", error, "Ok");
        }

        private async void OnLogin()
        {

            _eventAggregator.GetEvent<UpdateUserInfoEvent>().Publish();

            // When SelectedMenuIndex is 2, bookmarks are refreshed with that index; any other
            // index reloads the page at that index.
            if (SelectedMenuIndex == 2) //if login form is opened from bookmarks
                _eventAggregator.GetEvent<UpdateArticleBookmarksEvent>().Publish(SelectedMenuIndex);
            else
                _eventAggregator.GetEvent<ReloadPageEvent>().Publish(SelectedMenuIndex);

            await _navigationService.GoBackAsync();

            // Published only after the back navigation finishes.
            _eventAggregator.GetEvent<HideUnHideAccruedPointsEvent>().Publish(3);

            //save search results only if the user has any
            int userId;
            // A non-numeric or null user id fails TryParse and leaves userId at 0, which is then
            // passed to the saved-articles query.
            int.TryParse(_contentRepository.GetCurrentUserId(), out userId);
            var savedArticles = _contentRepository.GetSavedCompleteArticlesForUserId(userId, false);
            if (savedArticles != null && savedArticles.Count != 0)
            {
                // Only the first saved article's SearchResults is stored, and
                // ViewAccruedPointsEvent is published only when at least one article exists.
                Preferences.Set(AppConstant.SEARCH_RESULTS, savedArticles[0].SearchResults);
                _eventAggregator.GetEvent<ViewAccruedPointsEvent>().Publish();
            }

        }

        private void PushEvent(bool isSuccessful)
        {
            // UserInfoValue is read when the event is built, so a successful login reports the id
            // held after SaveNewUserData.
            AnalyticsEvent authEvent = new AnalyticsEvent
            {
                Key = "login",
                Value = isSuccessful ? "successful_login" : "unsuccessful_login",
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };
            _analytics.PushLoginEvent(authEvent);
        }

        private void PushTypeEvent()
        {
            AnalyticsEvent authEvent = new AnalyticsEvent
            {
                Key = "login",
                Value = IsValmemexMember ? "member_login" : "subscriber_login",
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };
            _analytics.PushLoginEvent(authEvent);
        }

        private void PushUserProperty(string userId, string userType)
        {
            // Sends user_authentication_id and then user_type, reusing one event object for both
            // calls.
            AnalyticsEvent userProperty = new AnalyticsEvent();
            userProperty.Key = "user_authentication_id";
            userProperty.Value = userId;
            _analytics.SetUserProperty(userProperty);

            userProperty.Key = "user_type";
            userProperty.Value = userType;
            _analytics.SetUserProperty(userProperty);
        }

        private void DoSelectLoginType(string loginType)
        {
            // For "sub": IsValmemexMember is false and IsSubscriber is true, the labels become
            // Email and Password, and the second field is masked. A value matching neither type
            // clears both flags and leaves the field unmasked. A null value throws on Equals.
            IsValmemexMember = loginType.Equals(LOGIN_TYPE_VALMEMEX);
            IsSubscriber = loginType.Equals(LOGIN_TYPE_SUBSCRIBER);
            FirstLoginFieldName = IsValmemexMember ? FIELD_NAME_VALMEMEX : FIELD_NAME_EMAIL;
            SecondLoginFieldName = IsValmemexMember ? FIELD_NAME_SURNAME : FIELD_NAME_PASSWORD;
            SecondFieldIsPassword = IsSubscriber;
        }
        #endregion

    }
}
