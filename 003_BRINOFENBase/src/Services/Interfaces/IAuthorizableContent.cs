namespace BRINOFEN.Base.Services.Interfaces
{
    /// <summary>
    /// Marks a view model or widget that checks the user's sign-in and rights before it opens or
    /// downloads content (each has its own HandleUserAuthorizationAsync).
    /// </summary>
    public interface IAuthorizableContent
    {
    }
}
