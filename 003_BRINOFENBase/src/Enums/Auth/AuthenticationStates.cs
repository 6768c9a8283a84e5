namespace BRINOFEN.Base.Enums.Auth
{
    /// <summary>
    /// The Status values the sign-in server gives an AuthResponse.
    /// </summary>
    public enum AuthenticationStates
    {
        AuthenticationFailed = 0,
        AuthenticationSuccess = 1
    }
}
