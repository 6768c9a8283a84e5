namespace BRINOFEN.Base.Models.Auth
{
    /// <summary>
    /// Account details the sign-in server sends with a user; IsAo marks an individual (account
    /// owner) subscription.
    /// </summary>
    public class UserMetadata
    {
        public bool IsAo { get; set; }
    }
}
