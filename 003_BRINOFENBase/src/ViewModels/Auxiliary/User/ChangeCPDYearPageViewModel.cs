/*
 * Lets the user change the CPD plan year in two steps. The first ChangeCPDYear call only switches
 * the view to a confirmation step. The second call parses CpdYear and applies it: it writes the
 * new year to the current user through the repository, updates the timestamp of the user's content
 * records, sends an analytics event, publishes CPDYearChangedMessage and navigates back with a
 * flag. IsStepOneVisible alone decides which branch a command call takes. Cancel navigates back
 * without changing anything.
 */
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.User;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Newtonsoft.Json;
using Plugin.Share;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.Auxiliary.User
{
    public partial class ChangeCPDYearPageViewModel : BaseViewModel
    {
        public const string PAGE_NAME = "ChangeCPDYearPage";

        private bool _isLoading;
        /// <summary>
        /// Step one is visible at the start, so the first ChangeCPDYear call always takes the
        /// confirmation branch.
        /// </summary>
        private bool _isStepOneVisible = true;
        private bool _isStepTwoVisible;

        private bool _isEmailEntryActive;
        private bool _shouldHideWhileTyping;

        private string _cpdYear;
        private string _userMessage;

        private string _secondStepTitle;
        private string _secondStepMessage;

        private readonly IAnalytics _analytics;
        private readonly INetworkService networkService;
        private readonly IErrorLog _errorLog;

        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
        public bool IsStepOneVisible { get => _isStepOneVisible; set => SetProperty(ref _isStepOneVisible, value); }
        public bool IsStepTwoVisible { get => _isStepTwoVisible; set => SetProperty(ref _isStepTwoVisible, value); }
        /// <summary>
        /// On a phone, ShouldHideWhileTyping becomes the opposite of IsEmailEntryActive, so parts
        /// bound to it hide while the entry is active; on any other idiom it stays true whatever
        /// the entry state.
        /// </summary>
        public bool IsEmailEntryActive { get => _isEmailEntryActive; set { SetProperty(ref _isEmailEntryActive, value); ShouldHideWhileTyping = Device.Idiom == TargetIdiom.Phone ? !IsEmailEntryActive : true; } }
        public bool ShouldHideWhileTyping { get => _shouldHideWhileTyping; set => SetProperty(ref _shouldHideWhileTyping, value); }
        public string CpdYear { get => _cpdYear; set => SetProperty(ref _cpdYear, value); }
        public string UserMessage { get => _userMessage; set => SetProperty(ref _userMessage, value); }
        public string SecondStepTitle { get => _secondStepTitle; set => SetProperty(ref _secondStepTitle, value); }
        public string SecondStepMessage { get => _secondStepMessage; set => SetProperty(ref _secondStepMessage, value); }

        public DelegateCommand Cancel { get; set; }
        public DelegateCommand ChangeCPDYear { get; set; }

        public Repository _contentRepository { get; }
        public IEventAggregator EventAggregator { get; }


        public ChangeCPDYearPageViewModel(INavigationService navigationService,
                                          Repository contentRepository,
                                          IEventAggregator eventAggregator,
                                          IAnalytics analytics,
                                          IErrorLog errorLog,
                                          INetworkService networkService) : base(navigationService)
        {
            Cancel = new DelegateCommand(DoCancel);
            ChangeCPDYear = new DelegateCommand(DoChangeCPDYear);

            _contentRepository = contentRepository;
            EventAggregator = eventAggregator;
            _analytics = analytics;
            this.networkService = networkService;
            _errorLog = errorLog;
        }

        private async void DoChangeCPDYear()
        {
            // On the first call this switches to step two and fills its texts, with nothing saved
            // yet; IsStepOneVisible is never set back to true here, so every later call takes the
            // else branch.
            if (IsStepOneVisible == true)
            {
                IsStepOneVisible = false;
                IsStepTwoVisible = true;
                SecondStepTitle = "You are about to change your CPD year";
                SecondStepMessage = SetSecondStepMessage();

                IsLoading = true;
                
                // Keeps IsLoading true for one second before clearing it.
                await Task.Delay(1000);
             
                IsLoading = false;
            }
            else
            {
                // A failed parse leaves cpdYear at 0, so empty or non-numeric text and a literal
                // "0" all go to the invalid branch, while "2024" passes with cpdYear 2024.
                int.TryParse(CpdYear, out int cpdYear);

                if (cpdYear != 0)
                {
                    string currentUserId = _contentRepository.GetCurrentUserId();

                    var userContents = _contentRepository.GetUserContentForUserId(currentUserId);

                    var currentUser = _contentRepository.GetUserForUserId(currentUserId);

                    // The year is saved on the user before the message is published and before
                    // navigating back, so the repository already holds it when either of those
                    // happens.
                    currentUser.CPDPlanYear = cpdYear;

                    _contentRepository.SaveUserInfo(currentUser);

                    // Each of the user's content records has its timestamp updated through its
                    // UserId.
                    foreach (UserContent userContent in userContents)
                    {
                        _contentRepository.UpdateUserContentTimeStamp(userContent.UserId);
                    }


                    PushEvent();

                    UserMessage = "";

                    EventAggregator.GetEvent<CPDYearChangedMessage>().Publish();

                    // The key_cpd_year_changed parameter tells the page below that the year was
                    // changed.
                    await _navigationService.GoBackAsync(new NavigationParameters() { { "key_cpd_year_changed", true }}) ;
                }
                else
                {
                    // The page stays on step two, so the user can correct the year and run the
                    // command again.
                    UserMessage = "Invalid CPD plan year entered";

                }
            }
        }

        private async void DoCancel()
        {
            await _navigationService.GoBackAsync();
        }

        private void PushEvent()
        {
            AnalyticsEvent analyticsEvent = new AnalyticsEvent()
            {
                Key = "cahnge_cpd_year",
                Value = "cahnge_cpd_year",
                UserInfoKey = "user_authentication_id",
                UserInfoValue = _contentRepository.GetCurrentUserId()
            };

            _analytics.PushEvent(analyticsEvent);
        }
    }
}
