/*
 * Exposes screen width and height as read-only integers.
 */
namespace BRINOFEN.Base.Models.Interfaces
{
    public interface IDeviceInfo
    {
        int ScreenWidth { get; }

        int ScreenHeight { get; }
    }
}
