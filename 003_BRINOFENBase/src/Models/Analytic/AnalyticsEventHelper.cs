namespace BRINOFEN.Base.Models.Analytic
{
    /// <summary>
    /// Class AnalyticsEventHelper
    /// </summary>
    public static class AnalyticsEventsHelper
    {
        /// <summary>
        /// The event edit profile
        /// </summary>
        public const string EVENT_EDIT_PROFILE = "edit_profile";
        /// <summary>
        /// The event export summary
        /// </summary>
        public const string EVENT_EXPORT_SUMMARY = "export_summary";
        /// <summary>
        /// The event change cpd year
        /// </summary>
        public const string EVENT_CHANGE_CPD_YEAR = "cahnge_cpd_year";
        /// <summary>
        /// The event completed user content
        /// </summary>
        public const string EVENT_COMPLETED_USER_CONTENT = "completed_user_content";

        /// <summary>
        /// The event login
        /// </summary>
        public const string EVENT_LOGIN = "login";

        /// <summary>
        /// The event opened page
        /// </summary>
        public const string EVENT_OPENED_PAGE = "opened_page";

        /// <summary>
        /// The event search
        /// </summary>
        public const string EVENT_SEARCH = "search";

        /// <summary>
        /// The event share
        /// </summary>
        public const string EVENT_SHARE = "share";

        /// <summary>
        /// The event open content
        /// </summary>
        public const string EVENT_OPEN_CONTENT = "open_content";

        /// <summary>
        /// The event open link
        /// </summary>
        public const string EVENT_OPEN_LINK = "open_link";

        /// <summary>
        /// The event download issue
        /// </summary>
        public const string EVENT_DOWNLOAD_ISSUE = "download_issue";

        /// <summary>
        /// The event play podcast
        /// </summary>
        public const string EVENT_PLAY_PODCAST = "podcasts_opened";

        
        /// <summary>
        /// The podcast name key
        /// </summary>
        public const string KEY_PODCAST_NAME = "podcast_name";


        /// <summary>
        /// The event planned learning
        /// </summary>
        public const string EVENT_PLANNED_LEARNING = "planned_learning";

        /// <summary>
        /// The event unplanned learning
        /// </summary>
        public const string EVENT_UNPLANNED_LEARNING = "unplanned_learning";

        /// <summary>
        /// The event reflective account
        /// </summary>
        public const string EVENT_REFLECTIVE_ACCOUNT = "reflective_account";

        /// <summary>
        /// The event peer discussion
        /// </summary>
        public const string EVENT_PEER_DISCUSSION = "peer_discussion";

        /// <summary>
        /// The event mcq
        /// </summary>
        public const string EVENT_MCQ = "multiple_choice_question";

        /// <summary>
        /// The event bookmark
        /// </summary>
        public const string EVENT_BOOKMARK = "bookmark";

        /// <summary>
        /// The event bookmark note
        /// </summary>
        public const string EVENT_BOOKMARK_NOTE = "bookmark_note";

        /// <summary>
        /// The event successful login
        /// </summary>
        public const string EVENT_SUCCESSFUL_LOGIN = "successful_login";

        /// <summary>
        /// The event unsuccessful login
        /// </summary>
        public const string EVENT_UNSUCCESSFUL_LOGIN = "unsuccessful_login";

        /// <summary>
        /// The event login subscriber
        /// </summary>
        public const string EVENT_LOGIN_SUBSCRIBER = "subscriber_login";

        /// <summary>
        /// The event login member
        /// </summary>
        public const string EVENT_LOGIN_MEMBER = "member_login";

        /// <summary>
        /// The event help
        /// </summary>
        public const string EVENT_OPENED_PAGE_HELP = "opened_page_help";

        /// <summary>
        /// The event settings
        /// </summary>
        public const string EVENT_OPENED_PAGE_SETTINGS = "opened_page_settings";

        /// <summary>
        /// The event article
        /// </summary>
        public const string EVENT_OPENED_ARTICLE = "open_article";

        /// <summary>
        /// The event issue
        /// </summary>
        public const string EVENT_OPENED_ISSUE = "open_issue";

        /// <summary>
        /// The event opened template
        /// </summary>
        public const string EVENT_OPENED_TEMPLATE = "open_template";

        /// <summary>
        /// The event opened select list page
        /// </summary>
        public const string EVENT_OPENED_PAGE_SELECTLIST = "opened_page_selectlist";
        
        /// <summary>
        /// The event opened text editor page
        /// </summary>
        public const string EVENT_OPENED_PAGE_TEXTEDITOR = "opened_page_texteditor";
        
        /// <summary>
        /// The event opened email editor page
        /// </summary>
        public const string EVENT_OPENED_PAGE_EMAILEDITOR = "opened_page_emaileditor";

        /// <summary>
        /// The user identifier
        /// </summary>
        public const string PARAMETER_USER_ID = "user_authentication_id";

        /// <summary>
        /// The user type
        /// </summary>
        public const string PARAMETER_USER_TYPE = "user_type";
    }
}
