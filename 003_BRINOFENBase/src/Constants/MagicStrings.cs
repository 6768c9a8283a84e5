namespace BRINOFEN.Base
{
    /// <summary>
    /// Keys the sign-in pages share for the Settings table and Application.Properties.
    /// </summary>
    public static class MagicStrings
    {
        public const string CURRENT_USER = "CurrentUser";
        public const string SUBSCRIPTION_STATUS = "SubscriptionStatus";
    }
}
