using Xamarin.Forms;

[assembly: Dependency(typeof(JALBEREX.Droid.DeviceInfo))]
namespace JALBEREX.Droid
{
    /// <summary>
    /// The screen's width and height in device-independent units.
    /// </summary>
    public class DeviceInfo : BRINOFEN.Base.Models.Interfaces.IDeviceInfo
    {
        public int ScreenWidth
        {
            get { return (int)Device.Info.ScaledScreenSize.Width; }
        }

        public int ScreenHeight
        {
            get { return (int)Device.Info.ScaledScreenSize.Height; }
        }
    }
}
