namespace BRINOFEN.Base.Services.Interfaces
{
    /// <summary>
    /// Marks the sign-in and authorisation service.
    /// </summary>
    public interface IAuthService
    {
    }
}
