namespace BRINOFEN.Base
{
    /// <summary>
    /// Keys the sign-in pages share for the Settings table and Application.Properties.
    /// </summary>
    public static class MagicStrings
    {
        public const string CURRENT_USER = "CurrentUser";
        public const string SUBSCRIPTION_STATUS = "SubscriptionStatus";
        public const string FORM_RESPONSE = "FormResponse";
        public const string LEARNING_PATH = "LearningPath";
        public const string ERROR_LOG_UP_TO_DATE = "ErrorLogUpToDate";
        public const string LOCATION_CHECK = "LocationCheck";
    }
}
