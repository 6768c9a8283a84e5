namespace BRINOFEN.Base.Models.Auth
{
    /// <summary>
    /// AuthResponse.Status values for a user's registration: complete, or the password must be
    /// renewed first.
    /// </summary>
    public static class RegistrationStatus
    {
        public const int Complete = 1;
        public const int RenewPassword = 2;
    }
}
