namespace BRINOFEN.Base.Constants
{
    /// <summary>
    /// Navigation parameter keys shared between pages.
    /// </summary>
    public static class Constant
    {
        /// <summary>
        /// Keys of the reasons the access-denied page is given for refusing a signed-in member.
        /// </summary>
        public static class AccessDeniedKeys
        {
            public const string SUBSCRIPTION_EXPIRED = "key_subscription_expired";
            public const string END_DATE_EXISTS = "key_end_date_exists";
            public const string DETAILS_NOT_PROVIDED = "key_details_not_provided";
            public const string GOLD_MEMBER = "key_gold_member";
        }
    }
}
