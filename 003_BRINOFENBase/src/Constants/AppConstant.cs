namespace BRINOFEN.Base.Constants
{
    /// <summary>
    /// Alert texts of the sign-in pages and the preference key of the user's saved search results.
    /// </summary>
    public static class AppConstant
    {
        public const string ALERT_TITLE_NO_CONNECTION = "Offline";
        public const string ALERT_TITLE_ERROR = "Error";
        public const string MESSAGE_INTERNET_ACCESS = "You appear to be offline, please connect to the internet to login";
        public const string MESSAGE_RECORD_NOT_FOUND = "No account was found for this email address.";
        public const string SEARCH_RESULTS = "SearchResults";
    }
}
