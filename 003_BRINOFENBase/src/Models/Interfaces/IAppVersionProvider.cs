/*
 * Exposes an app version as a read-only string.
 */
namespace BRINOFEN.Base.Models.Interfaces
{
    public interface IAppVersionProvider
    {
        string AppVersion { get; }
    }
}
