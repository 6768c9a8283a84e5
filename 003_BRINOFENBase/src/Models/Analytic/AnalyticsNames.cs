namespace BRINOFEN.Base.Models.Analytic
{
    /// <summary>
    /// Keys of the analytics events for a tapped citation.
    /// </summary>
    public static class AnalyticsEventKeyName
    {
        public const string HyperlinkCitation = "hyperlink_citation";
        public const string InTextCitation = "in_text_citation";
    }

    /// <summary>
    /// Names of the user attributes sent with analytics events.
    /// </summary>
    public static class AnalyticsAttributesName
    {
        public const string USER_AUTH_ID = "user_authentication_id";
    }
}
