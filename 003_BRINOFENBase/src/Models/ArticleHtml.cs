/*
 * Represents an HTML article node that renders itself as a custom web view and routes taps on
 * special links to app events. LoadSelf fetches the article's stored HTML by Id, fills its
 * placeholders from application properties and the local images path, and hooks up link handling
 * per platform: on iOS through the web view's Navigating event, and elsewhere through its
 * LinkClickedEvent. Both routes end in HandleSpecialLinkBehavior, which picks an action by
 * substrings of the link and publishes it through the event aggregator. It uses flags in
 * Application.Current.Properties to keep a reference popup, image gallery or external page from
 * opening twice.
 */
using System;
using System.Linq;
using System.Globalization;

using Xamarin.Forms;

using Prism;
using Prism.Commands;
using Prism.Events;
using Prism.AppModel;
using Prism.Services;

using BRINOFEN.Base.Messages;
using BRINOFEN.Base.CustomRenderers;
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Models.Content;
using BRINOFEN.Base.Services.Interfaces;

using Rg.Plugins.Popup.Popups;

namespace BRINOFEN.Base.Models
{
    public class  ArticleHtml : NodeBase, IContent
    {
        /// <summary>
        /// Both services are set only by the three-argument constructor; LoadSelf needs the file
        /// service and the link handling needs the aggregator, so the other constructors leave the
        /// node unable to load or handle links.
        /// </summary>
        IEventAggregator _eventAggregator;
        IFileAccessService _fileAccessService;

        public ArticleHtml()
        {
        }

        public ArticleHtml(string id) : this()
        {
            this.Id = id;
        }

        public ArticleHtml(string id, IEventAggregator eventAggregator, IFileAccessService fileAccessService)
        {
            this.Id = id;
            _eventAggregator = eventAggregator;
            _fileAccessService = fileAccessService;
        }

        public string Name { get; set; }
        public string Summary { get; set; }
        public string Content { get; set; }
        public string PlainTextContent { get; set; }
        public string ImageId { get; set; }
        public string WebLink { get; set; }
        public string UpdatedDate { get; set; }
        /// <summary>
        /// Parses the stored text with the exact pattern yyyy-MM-dd HH:mm:ss.fff in the invariant
        /// culture; null or blank text gives default(DateTime), and text in any other shape throws
        /// FormatException.
        /// </summary>
        public DateTime UpdatedDateTime { get => string.IsNullOrWhiteSpace(UpdatedDate) ? new DateTime() : DateTime.ParseExact(UpdatedDate, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture); }

        public string PublishedDate { get; set; }
        /// <summary>
        /// Same parsing rule as UpdatedDateTime, applied to PublishedDate.
        /// </summary>
        public DateTime PublishedDateTime { get => string.IsNullOrWhiteSpace(PublishedDate) ? new DateTime() : DateTime.ParseExact(PublishedDate, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture); }
        public bool MyProperty { get; set; }
        /// <summary>Set when the article's publishing has ended; no stored article has it set.</summary>
        public bool PublishEnd { get; set; }
        public bool IsFreeContent { get => true; set => _isFreeContent = true; }
        /// <summary>
        /// Kept as a field so CleanupEvents can detach the exact delegate that LoadSelf attached to
        /// Myself.
        /// </summary>
        public EventHandler<Xamarin.Forms.WebNavigatingEventArgs> NavigationEvenHandler;
        public EventHandler<WebLinkClickedEventArgs> LinkClickedEvenHandler;
        /// <summary>
        /// The web view built by the latest LoadSelf call; CleanupEvents detaches from it.
        /// </summary>
        public MXWebView Myself { get; set; }
        bool _isFreeContent = false;

        public void CleanupEvents()
        {
            // Does nothing when no view has been loaded yet; otherwise it detaches the navigation
            // handler and clears it, so the next LoadSelf starts from a single subscription.
            if (Myself != null)
            {
                Myself.Navigating -= NavigationEvenHandler;
                NavigationEvenHandler = null;
            }
        }

        public override View LoadSelf()
        {
            StackLayout main = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            MXWebView webView = new MXWebView
            {
                OverrideUrls = true,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            // The web view calls RegisteredAction back with a bool, which is relayed through
            // MessagingCenter.
            webView.RegisterAction(RegisteredAction);
            if(Device.RuntimePlatform == "iOS")
            {
                // Without detaching first, += would chain a second lambda onto the old delegate,
                // and each navigation would run the handler twice after a reload.
                if (NavigationEvenHandler != null)
                {
                    CleanupEvents();
                }

                NavigationEvenHandler += (object sender, WebNavigatingEventArgs e) =>
                {
                    OnNavigatingHandler(sender, e);
                };

               webView.Navigating += NavigationEvenHandler;
            }
            else
            {
                LinkClickedEvenHandler += (object sender, WebLinkClickedEventArgs e) =>
                {
                  LinkClickedHandler(e);
                };

                webView.LinkClickedEvent += LinkClickedHandler;
            }            

            // The HTML is looked up by Id in the shared repository, not taken from the Content
            // property.
            string htmlContent = MXRepo.Repository.GetContentForArticleHtml(Id);
            string filePath = "file://" + _fileAccessService.GetLocalFilePath("Images");
            // The TextSize property must exist, because the dictionary indexer throws on a missing
            // key, and it must hold a string for the cast.
            htmlContent = htmlContent.Replace("font-placeholder-class", (string)Application.Current.Properties["TextSize"]);

            // When no non-blank term is stored, the search placeholder is left in the HTML as is.
            if (Application.Current.Properties.ContainsKey("SearchTerm") && !String.IsNullOrWhiteSpace((string)Application.Current.Properties["SearchTerm"]))
            {
                htmlContent = htmlContent.Replace("SEARCH_TERM_PLACEHOLDER", (string)Application.Current.Properties["SearchTerm"]);
            }
            
            // Injects the app font stylesheet and a viewport tag where the head closes; the
            // relative stylesheet href resolves against the BaseUrl set below.
            htmlContent = htmlContent.Replace("</head>", "<link rel=\"stylesheet\" type=\"text/css\" href=\"EmbeddedAppFonts.css\">" +
                                                         "<meta name=\"viewport\" content=\"initial-scale=1.0\"/>" + "</ head>");
            htmlContent = htmlContent.Replace("[APP_LOCAL_PATH]", filePath);

            HtmlWebViewSource src = new HtmlWebViewSource
            {
                Html = htmlContent,
                BaseUrl = DependencyService.Get<IBaseUrl>().Get()
            };

            webView.Source = src;

            Myself = webView;

            main.Children.Add(webView);

            return main;
        }

        void LinkClickedHandler(WebLinkClickedEventArgs args)
        {
            // Only links containing one of the special markers are acted on; any other link is
            // ignored here.
            if (MXConstants.SPECIAL_BEHAVIOR_LINKS.Any(x => args.Link.Contains(x)))
            {
                HandleSpecialLinkBehavior(args.Link);
            }
        }

        void OnNavigatingHandler(object sender, Xamarin.Forms.WebNavigatingEventArgs e)
        {
            if (MXConstants.SPECIAL_BEHAVIOR_LINKS.Any(x => e.Url.Contains(x)))
            {
                // Cancelling stops the web view from loading the special link itself, so only the
                // app handles it; for other URLs Cancel stays false and navigation continues.
                e.Cancel = true;
                HandleSpecialLinkBehavior(e.Url);
            }
        }

        void HandleSpecialLinkBehavior(string link)
        {
            // Links to one particular external forms host are skipped entirely. The branches are
            // tested in order, so a link containing videoLink counts as a video even if it is
            // http, and an http link holding localReference_ goes to the web branch.
            if (!link.Contains("forms.zohopublic.com"))
            {
                if (link.Contains("videoLink"))
                {
                    string videoId = "";
                    try
                    {
                        // 10 is the length of videoLink_, so .../videoLink_abc gives abc; if
                        // Substring throws, videoId stays empty and the empty id is still
                        // published.
                        videoId = link.Substring(link.IndexOf("videoLink_") + 10);
                    } catch (Exception)
                    {
                    }

                    _eventAggregator.GetEvent<OpenVideoPlayerPageEvent>().Publish(videoId);
                }
                else
                if(link.Contains("mailto:"))
                {
                    if(Device.RuntimePlatform == "iOS")
                    {
                        // On iOS the mailto: prefix is stripped and the rest is passed as the only
                        // recipient, with two empty string arguments.
                        DependencyService.Get<IEmailService>().SendEmail(string.Empty, string.Empty, new string[] { link.Replace("mailto:", "") });
                    }
                    else
                    {
                        Device.OpenUri(new Uri(link));
                    }
                }
                else
                if (link.Contains("https://") || link.Contains("http://"))
                {
                    // Any http link containing .pdf goes to the native browser event before the
                    // in-app page check is reached.
                    if (link.Contains(".pdf"))
                    {
                        _eventAggregator.GetEvent<OpenExternalContentInNativeBrowserEvent>().Publish(link);
                    }
                    else 
                    {
                        // The flag is created as false on first use. Once this code sets it to
                        // true it never clears it, so later web links are ignored until something
                        // else resets it.
                        if(!Application.Current.Properties.ContainsKey("IsExternalWebPageDisplayed"))
                        {
                            Application.Current.Properties["IsExternalWebPageDisplayed"] = false;
                        }
                        if ((bool)Application.Current.Properties["IsExternalWebPageDisplayed"] == false)
                        {
                            Application.Current.Properties["IsExternalWebPageDisplayed"] = true;
                            _eventAggregator.GetEvent<LoadExternalWebContentEvent>().Publish(link);
                        }
                    }
                }
                else
                if (link.Contains("localReference_"))
                {
                    // Same guard as for web pages: a tap while the reference flag is true does
                    // nothing, and this code never sets the flag back to false.
                    if (Application.Current.Properties.ContainsKey("IsReferencePoppOpen") && (bool)Application.Current.Properties["IsReferencePoppOpen"] == true)
                    {
                        return;
                    }
                    Application.Current.Properties["IsReferencePoppOpen"] = true;

                    // 15 is the length of localReference_, so ...localReference_12 sends
                    // ReferenceId 12 together with this article's Id.
                    LoadReferenceMessage loadReferenceMessage = new LoadReferenceMessage
                    {
                        ArticleId = Id,
                        ReferenceId = link.Substring(link.IndexOf("localReference_") + 15)
                    };

                    _eventAggregator.GetEvent<LoadReferenceEvent>().Publish(loadReferenceMessage);
                }
                else if(link.Contains("imageGalleryHref"))
                {
                    // No gallery opens while the search result page is flagged open, nor while a
                    // gallery is already flagged open.
                    if (Application.Current.Properties.ContainsKey("IsSearchResultDisplayPageOpen") 
                        && (bool)Application.Current.Properties["IsSearchResultDisplayPageOpen"] == true)
                    {
                        return;
                    }

                    if(Application.Current.Properties.ContainsKey("IsImageGalerryOpen") 
                       && (bool)Application.Current.Properties["IsImageGalerryOpen"] == true)
                    {
                        return;
                    }
                    
                    Application.Current.Properties["IsImageGalerryOpen"] = true;
                    string imageId = "";
                    try
                    {
                        // 17 is the length of imageGalleryHref_, so imageGalleryHref_5 selects
                        // image 5; if Substring throws, the empty id is sent.
                        imageId = link.Substring(link.IndexOf("imageGalleryHref_") + 17);
                    }
                    catch (Exception)
                    {
                        
                    }
               
                    ImageGalleryArticleAndSelectedImageIdsMessage imageGalleryArticleAndSelectedImageIdMessage 
                        = new ImageGalleryArticleAndSelectedImageIdsMessage
                    {
                        ArticleId = Id,
                        SelectedImageId = imageId
                    };
                    
                    _eventAggregator.GetEvent<OpenImageGalleryEvent>().Publish(imageGalleryArticleAndSelectedImageIdMessage);
                }
            }
        }

        void RegisteredAction(bool showCustomNavBar)
        {
            // Sends the flag with this node as the sender under the ScrollMessage key, so
            // subscribers filter on the ArticleHtml type.
            MessagingCenter.Send<ArticleHtml, bool>(this, "ScrollMessage", showCustomNavBar);
        }

        string GetCurrentUserToken()
        {
            Repository contentRepo = new Repository();
            try
            {
                Profile.AppUser user = contentRepo.GetCurrentUser();
                return user.UserToken;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                contentRepo = null;
            }
        }
    }
}
