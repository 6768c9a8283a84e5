using System;
using BRINOFEN.Base.Services.Interfaces;
using Xamarin.Forms;

[assembly: Dependency(typeof(JALBEREX.Droid.DeviceInfoService))]
namespace JALBEREX.Droid
{
    /// <summary>
    /// The name of the device the app runs on.
    /// </summary>
    public class DeviceInfoService : IDeviceInfoService
    {
        public string GetDeviceName()
        {
            return Environment.MachineName;
        }
    }
}
