namespace BRINOFEN.Base
{
    /// <summary>
    /// Ids and names of the analytics events the sign-in pages track.
    /// </summary>
    public static class AnalyticsConstants
    {
        public const string LOGIN_EVENT_ID = "login";
        public const string LOGIN_EVENT_NAME = "Login";
    }
}
