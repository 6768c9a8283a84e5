using BRINOFEN.Base.Models.Interfaces;
using Xamarin.Forms;

[assembly: Dependency(typeof(JALBEREX.Droid.AppVersionProvider))]
namespace JALBEREX.Droid
{
    /// <summary>
    /// The version of the app's assembly.
    /// </summary>
    public class AppVersionProvider : IAppVersionProvider
    {
        public string AppVersion
        {
            get { return typeof(App).Assembly.GetName().Version.ToString(); }
        }
    }
}
