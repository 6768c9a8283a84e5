namespace BRINOFEN.Base.Models.Auth
{
    /// <summary>
    /// The single sign-on links of a signed-in user, stored as JSON under the UserAccessToken
    /// settings key: the publisher's link for the user's email, the PLD and PDP form posts and the
    /// Highwire header.
    /// </summary>
    public class SSOUrlBase
    {
        public string hw_url_token_email { get; set; }
        public string pld_url_token_part1 { get; set; }
        public string pdp_url_token_part1 { get; set; }
        public string highwire_url_token_header { get; set; }
    }
}
