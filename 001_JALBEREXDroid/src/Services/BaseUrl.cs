using BRINOFEN.Base.Services.Interfaces;
using Xamarin.Forms;

[assembly: Dependency(typeof(JALBEREX.Droid.BaseUrl))]
namespace JALBEREX.Droid
{
    /// <summary>
    /// The folder that relative links in the app's HTML resolve against.
    /// </summary>
    public class BaseUrl : IBaseUrl
    {
        public string Get()
        {
            return "file://" + PCLStorage.AppDataFolder.Path + "/";
        }
    }
}
