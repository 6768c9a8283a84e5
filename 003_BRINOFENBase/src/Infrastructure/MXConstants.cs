using System.Collections.Generic;
using Xamarin.Forms;

namespace BRINOFEN.Base.Infrastructure
{
    /// <summary>
    /// Keys and names shared across the app.
    /// </summary>
    public static class MXConstants
    {
        /// <summary>
        /// The node id of the home page: the app's root folder, in lower case as folder ids are
        /// stored.
        /// </summary>
        public static string ROOT_NODE => ((string)Application.Current.Resources["RootParentId"]).ToLower();

        public const string USER_ACTION_OPEN_APP = "UserActionOpenApp"; // the key Repository.ClearAppRateTrack deletes
        /// <summary>
        /// Height of the podcast player on the media player page.
        /// </summary>
        public const double MEDIAPLAYER_HEIGHT = 250;

        public const string RATE_APP_SUCCESS = "RATE_APP_SUCCESS";
        public const string RATE_APP_DECLINED = "RATE_APP_DECLINED";

        /// <summary>
        /// Links in article HTML that the app handles itself (ArticleHtml.HandleSpecialLinkBehavior).
        /// </summary>
        public static readonly List<string> SPECIAL_BEHAVIOR_LINKS = new List<string>
        {
            "videoLink_", "mailto:", "http://", "https://", "localReference_", "imageGalleryHref_"
        };

        /// <summary>
        /// Application property naming the resource whose format string makes an article's share
        /// link ({0} is the article id).
        /// </summary>
        public const string APPLICATION_PROPERTIES_SHARING_LINK = "SharingLink";

        /// <summary>
        /// Icons of the accordion widgets' menus: a row that opens an article, and a group's arrow
        /// when its rows are hidden or shown.
        /// </summary>
        public const string AccordionItemIcon = "accordion_item.png";
        public const string AccordionCollapsedGroupIcon = "accordion_group_collapsed.png";
        public const string AccordionExpandedGroupIcon = "accordion_group_expanded.png";

        // Matches every HTML tag that does not close itself ("<p>", "</p>", not "<br/>"); the text
        // editor strips these from an answer before saving it.
        /// <summary>
        /// A featured article's image in the app's image folder; "[placeholder]" is the article id.
        /// </summary>
        public const string CAROUSEL_TOPIC_BY_URI = "Images/[placeholder].png";

        public const string REGEX_TO_REMOVE_HTML_NOT_SELF_CLOSED = @"<[^>]*(?<!/)>";
    }
}
