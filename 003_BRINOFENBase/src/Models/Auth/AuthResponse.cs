/*
 * Result of an authentication call, with a status code, a success flag and an error message. It
 * also holds the user's identity and token, subscription and CPD date flags, access text and user
 * metadata.
 */
namespace BRINOFEN.Base.Models.Auth
{
    public class AuthResponse
    {
        public int Status { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string UserId { get; set; }
        public string UserToken { get; set; }
        public string LoginType { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public bool SubscriptionEnded { get; set; }
        public bool CpdStartDateExists { get; set; }
        public bool CpdEndDateExists { get; set; }
        public bool DetailsNotProvided { get; set; }
        public bool GoldMember { get; set; }
        public string Access { get; set; }
        public UserMetadata Metadata { get; set; }
    }
}
