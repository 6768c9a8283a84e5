/*
 * States of local user data with explicit values: older 1, up to date 0, newer -1, and -2 when no
 * user is logged in.
 */
namespace BRINOFEN.Base.Services.UserData
{
    public enum LocalUserDataState
    {
        Older = 1,
        UpToDate = 0,
        Newer = -1,
        UserNotLoggedIn = -2
    }
}
