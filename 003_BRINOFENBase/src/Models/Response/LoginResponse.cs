using BRINOFEN.Base.Models.Auth;

namespace BRINOFEN.Base.Models.Response
{
    /// <summary>
    /// Outcome of a member or subscriber sign-in: the sign-in answer and the user's status, or the
    /// message to show when it failed.
    /// </summary>
    public class LoginResponse
    {
        public bool IsSuccess { get; set; }
        public AuthResponse Result { get; set; }
        public UserStatusResponse UserStatus { get; set; }
        public string ErrorMessage { get; set; }
    }
}
