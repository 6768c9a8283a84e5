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

        public const string USER_ACTION_OPEN_APP = "USER_ACTION_OPEN_APP";
        public const string RATE_APP_SUCCESS = "RATE_APP_SUCCESS";
        public const string RATE_APP_DECLINED = "RATE_APP_DECLINED";

        /// <summary>
        /// Links in article HTML that the app handles itself (ArticleHtml.HadleSpecialLinkBehavior).
        /// </summary>
        public static readonly List<string> SPECIAL_BEHAVIOR_LINKS = new List<string>
        {
            "videoLink_", "mailto:", "http://", "https://", "localReference_", "imageGalleryHref_"
        };
    }
}
