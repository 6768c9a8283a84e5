/*
 * Backs the in-app browser page. Navigation passes a url parameter whose [amp] markers become
 * ampersands, and the result is SourceUrl for the web view. When the RootParentId resource equals
 * one fixed id, publisher links also get the stored access token added as a login query parameter,
 * if the app holds one. Each open is logged as an open_link analytics event with the URL before
 * any token is added. A 10-second timer steps the loading message through its texts. The view
 * feeds web view events back through DoWebViewNavigating and DoWebViewNavigated, which update the
 * URL and replace the progress indicator with the content.
 */
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Commands;
using Prism.Navigation;
using System;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace BRINOFEN.Base.ViewModels.Web
{
    public partial class ExternalWebContentPageViewModel : BaseViewModel
    {
        public const string PAGE_NAME = "ExternalWebContentPage";
        private readonly Repository contentRepository;
        private readonly IAnalytics analytics;
        string _sourceUrl;
        /// <summary>
        /// Progress and the PDF view start shown while content and the web view start hidden; only
        /// DoWebViewNavigated changes progress and content here.
        /// </summary>
        bool _showProgress = true;
        bool _showContent;
        bool _showContentWeb;
        bool _showContentPdf = true;
        string _loaderMessage;

        public ExternalWebContentPageViewModel(INavigationService navigationService, Repository contentRepository, IAnalytics analytics) : base(navigationService)
        {
            ClosePage = new DelegateCommand(DoClosePage);
            GoToArticle = new DelegateCommand<string>(DoGoToArticle);

            this.contentRepository = contentRepository;
            this.analytics = analytics;
        }

        public DelegateCommand ClosePage { get; set; }

        public DelegateCommand<string> GoToArticle { get; set; }

        public string SourceUrl
        {
            get { return _sourceUrl; }
            set { SetProperty(ref _sourceUrl, value); }
        }

        public bool ShowProgress
        {
            get { return _showProgress; }
            set { SetProperty(ref _showProgress, value); }
        }

        public bool ShowContent
        {
            get { return _showContent; }
            set { SetProperty(ref _showContent, value); }
        }

        public bool ShowContentWeb
        {
            get { return _showContentWeb; }
            set { SetProperty(ref _showContentWeb, value); }
        }

        public bool ShowContentPdf
        {
            get { return _showContentPdf; }
            set { SetProperty(ref _showContentPdf, value); }
        }

        public string LoaderMessage
        {
            get { return _loaderMessage; }
            set { SetProperty(ref _loaderMessage, value); }
        }

        void DoClosePage()
        {
            _navigationService.GoBackAsync();
        }

        /// <summary>
        /// Stores the tapped article id with an empty image URI, then navigates with no argument.
        /// The overlay lasts until that navigation returns.
        /// </summary>
        async void DoGoToArticle(string articleId)
        {
            using (UserDialogHelper.Instance.Loading())
            {
                await contentRepository.SaveTappedArticleIdAndTappedImageUri(articleId, string.Empty).ConfigureAwait(true);
                await UserNavigationService.GoToArticleAsync().ConfigureAwait(true);
            }
        }

        public override void OnNavigatingTo(INavigationParameters parameters)
        {
            try
            {
                // Without a url parameter nothing is set, no event is pushed and no timer starts.
                if (parameters != null && parameters.ContainsKey("url"))
                {
                    var urlToLoad = (string)parameters["url"];

                    // An exact string comparison with the RootParentId resource; any other root
                    // takes the plain branch below.
                    if ((string)Xamarin.Forms.Application.Current.Resources["RootParentId"] == "DED61579-D9E8-470D-862E-0EF88E9283E4")
                    {
                        //This link opens in webview, so the login token is added only to known publisher links
                        if (IsPublisherLink(urlToLoad.Replace("[amp]", "&")) && Xamarin.Forms.Application.Current.Properties.ContainsKey("UserAccessToken"))
                        {
                            SourceUrl = ((string)parameters["url"]).Replace("[amp]", "&") + (urlToLoad.Contains("?") ? "&" : "?") + "login=" + Xamarin.Forms.Application.Current.Properties["UserAccessToken"]?.ToString();
                        }
                        else
                        {
                            SourceUrl = ((string)parameters["url"]).Replace("[amp]", "&");
                        }
                    }
                    else
                    {
                        SourceUrl = ((string)parameters["url"]).Replace("[amp]", "&");
                    } 

                    // The event records the URL as given, without any appended token.
                    PushEvent(((string)parameters["url"]).Replace("[amp]", "&"));
                    LoaderMessage = "Loading...";
                    int iterations = 0;

                    // The first tick, at 10 s, sets the same Loading text again. The ticks at 20 s
                    // and 30 s show the waiting message and then the problem message. The tick at
                    // 40 s resets the counter and returns false, which stops the timer.
                    Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 10), () => {
                        //run for 30sec
                        if (iterations == 0)
                        {
                            LoaderMessage = "Loading...";
                            iterations++;
                            return true;
                        }
                        else if (iterations == 1)
                        {
                            LoaderMessage = "We’re working on connecting you to this service. Please wait…";
                            iterations++;
                            return true;
                        }
                        else if (iterations == 2)
                        {
                            LoaderMessage = "We seem to be having problems connecting you to this service. Please continue waiting or try again shortly.";
                            iterations++;
                            return true;
                        }
                        else
                        {
                            iterations = 0;
                            return false;
                        }
                    });
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The page has closed: the article's web links may open it again.
        /// </summary>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            Xamarin.Forms.Application.Current.Properties["IsExternalWebPageDisplayed"] = false;
        }

        private static bool IsPublisherLink(string url)
        {
            Uri uri;
            // Relative or malformed URLs are never treated as publisher links.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return false;
            }

            string host = uri.Host;
            // Matches any subdomain of publisher.example, ignoring case, or exactly dx.doi.org.
            // The bare publisher.example host does not match because the suffix includes the
            // leading dot.
            return host.EndsWith(".publisher.example", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "dx.doi.org", StringComparison.OrdinalIgnoreCase);
        }

        public void DoWebViewNavigating(string url)
        {
            // Blank URLs are ignored so SourceUrl keeps the last real address.
            if (!string.IsNullOrWhiteSpace(url))
            {
                SourceUrl = url;
            }
        }

        /// <summary>
        /// Nothing in this class shows progress again after this runs.
        /// </summary>
        public void DoWebViewNavigated()
        {
            ShowContent = true;
            ShowProgress = false;
        }

        void PushEvent(string url)
        {
            var myEvent = new AnalyticsEvent()
            {
                Key = "open_link",
                Value = url,
                UserInfoKey = "user_authentication_id",
                UserInfoValue = contentRepository.GetCurrentUserId()
            };
            // Sent as a navigation event, separate from the login events the login view models
            // push.
            analytics.PushNavigationEvent(myEvent);
        }
    }
}
