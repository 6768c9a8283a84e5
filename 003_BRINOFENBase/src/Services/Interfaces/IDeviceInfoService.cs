namespace BRINOFEN.Base.Services.Interfaces
{
    /// <summary>
    /// Platform service that returns the device's name.
    /// </summary>
    public interface IDeviceInfoService
    {
        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        /// <returns>
        /// The device name.
        /// </returns>
        string GetDeviceName();
    }
}
