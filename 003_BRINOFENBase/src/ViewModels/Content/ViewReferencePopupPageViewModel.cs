/*
 * Backs the popup that shows one reference. On navigation it loads the reference named by the
 * ReferencesParamId parameter from the repository, shows its HTML in a web view and keeps its
 * plain text for copying. The copy command puts that text on the clipboard and swaps the button
 * caption for about two seconds. The close command goes back, and the go-to-article command clears
 * the stored tapped article and image before opening the article held in ArticleId.
 * OnNavigatingHandler takes the web view's navigating event and records citation taps through the
 * repository.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using Prism.Navigation;
using Prism.Commands;
using Prism.Events;
using Prism.Services;

using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Models.ContentPage;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.Content
{
    public partial class ViewReferencePopupPageViewModel : BaseViewModel, INavigationAware, INavigatedAware, INavigatingAware
    {
        private readonly Repository _contentRepository;
        private readonly IEventAggregator _eventAggregator;
        private readonly IPageDialogService _dialogService;

        public string ArticleId { get; set; }

        public ViewReferencePopupPageViewModel(
            INavigationService navigationService,
            Repository contentRepository,
            IEventAggregator eventAggregator,
            IPageDialogService dialogService)
            : base(navigationService)
        {
            _contentRepository = contentRepository;
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;

            // Starts with an empty source so the web view has a non-null value to bind before the
            // reference loads.
            HtmlReferenceSource = new HtmlWebViewSource();

            CopyToClipboard = new DelegateCommand(DoCopyToClipboard);
            ClosePage = new DelegateCommand(DoClosePage);
            GoToArticle = new DelegateCommand(DoGoToArticleAsync);

            // Initial caption only; after a copy, DoCopyToClipboard sets the caption from
            // localized resource text instead.
            CopyButtonText = "COPY";
            CopyButtonColor = Color.Black;
        }

        string copyButtonText;
        public string CopyButtonText
        {
            get { return copyButtonText; }
            set { SetProperty(ref copyButtonText, value); }
        }

        Color copyButtonColor;
        public Color CopyButtonColor
        {
            get { return copyButtonColor; }
            set { SetProperty(ref copyButtonColor, value); }
        }


        /// <summary>
        /// The loading overlay is disposed only after both awaits finish, so it stays up through
        /// the navigation.
        /// </summary>
        async void DoGoToArticleAsync()
        {
            using (UserDialogHelper.Instance.Loading())
            {
                // Clears the stored tapped article id and image URI with empty strings. ArticleId
                // is not assigned in this class, so it must be set before the command runs.
                await _contentRepository.SaveTappedArticleIdAndTappedImageUri(string.Empty, string.Empty).ConfigureAwait(true);
                await UserNavigationService.GoToArticle(ArticleId).ConfigureAwait(true);
            }
        }

        private HtmlWebViewSource _htmlReferenceSource;
        public HtmlWebViewSource HtmlReferenceSource
        {
            get
            {
                return _htmlReferenceSource;
            }
            set
            {
                SetProperty(ref _htmlReferenceSource, value);
            }
        }

        /// <summary>
        /// Assigned only when a reference is found, so a copy after a failed lookup uses the
        /// earlier value, which is null at first.
        /// </summary>
        public string PlainReferenceText { get; set; }

        public DelegateCommand CopyToClipboard { get; set; }

        public DelegateCommand ClosePage { get; set; }

        public DelegateCommand GoToArticle { get; set; }

        void DoClosePage()
        {
            _navigationService.GoBackAsync();
        }

        async void DoCopyToClipboard()
        {
            // The caption shows the copied text first, the clipboard write follows, and after 2000
            // ms the caption is restored. If the platform lacks clipboard support, the catch skips
            // the restore and the caption stays at the copied text.
            try
            {
                CopyButtonText = LocalizedTextHelper.GetLocalizedValueFromResourceText(LocalizedTextKeys.CopyCopied);
                await Clipboard.SetTextAsync(PlainReferenceText);
                await Task.Delay(2000);
                CopyButtonText = LocalizedTextHelper.GetLocalizedValueFromResourceText(LocalizedTextKeys.ReferencePopupCoppyButtonRef); ;
            }
            catch (FeatureNotSupportedException fnsEx)
            { }
        }

        /// <summary>
        /// Matching is by substring anywhere in the URL. A URL with link or doi takes the first
        /// branch even if it also contains citations. The first branch stores the URL itself, the
        /// second an empty string.
        /// </summary>
        public async void OnNavigatingHandler(object sender, WebNavigatingEventArgs e)
        {
            //Cheking Citations exist to measure Analytic Events
            if (e.Url.Contains("link") ||
                e.Url.Contains("doi"))
            {
                // Only the Value of the event built here reaches the repository.
                var myEvent = new AnalyticsEvent()
                {
                    Key = AnalyticsEventKeyName.HyperlinkCitation,
                    Value = e.Url,
                    UserInfoKey = AnalyticsAttributesName.USER_AUTH_ID,
                    UserInfoValue = _contentRepository.GetCurrentUserId()
                };
                _contentRepository.SaveTappedLinkCitationsInTappedLinkTable(myEvent.Value);
            }
            else if (e.Url.Contains("citations"))
            {
                var myEvent = new AnalyticsEvent()
                {
                    Key = AnalyticsEventKeyName.InTextCitation,
                    Value = string.Empty,
                    UserInfoKey = AnalyticsAttributesName.USER_AUTH_ID,
                    UserInfoValue = _contentRepository.GetCurrentUserId()
                };
                await _contentRepository.SaveTappedLinkCitationsInTappedLinkTable(myEvent.Value);
            }
        }

        /// <summary>
        /// Parameters without the reference id leave the view as it is.
        /// </summary>
        public override async void OnNavigatingTo(INavigationParameters parameters)
        {
            if (parameters != null && parameters.ContainsKey(NavParamKeys.ReferencesParamId))
            {
                string referenceId = (string)parameters[NavParamKeys.ReferencesParamId];
                
                // ConfigureAwait(true) keeps the property updates after the await on the captured
                // UI context.
                Reference reference = await _contentRepository.GetReferenceById(referenceId).ConfigureAwait(true);
                if (reference != null)
                {
                    PlainReferenceText = reference.PlainTextResource;
                    HtmlReferenceSource = new HtmlWebViewSource()
                    { Html = reference.HtmlResource };
                }
                else
                {
                    // A missing reference shows an empty page, and PlainReferenceText keeps
                    // whatever it held before.
                    HtmlReferenceSource = new HtmlWebViewSource()
                    { Html = string.Empty };
                }
            }
        }
    }
}
