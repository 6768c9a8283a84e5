/*
 * Starts the Android app: the launcher activity sets up Xamarin.Forms and loads the shared App. It
 * hands App an AndroidInitializer, whose RegisterTypes puts the Android versions of four service
 * interfaces into Prism's container.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using BRINOFEN.Base;
using BRINOFEN.Base.Models.Interfaces;
using BRINOFEN.Base.Services.Interfaces;
using Prism;
using Prism.Ioc;
using Xamarin.Forms.Platform.Android;

namespace JALBEREX.Droid
{
    /// <summary>
    /// Screen size and orientation changes are handled in place, so rotating the phone doesn't
    /// recreate the activity and reload the app.
    /// </summary>
    [Activity(Label = "JALBEREX", Icon = "@mipmap/icon", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            global::Xamarin.Forms.Forms.Init(this, bundle);
            // Forms.Init has to run first, because App builds Xamarin.Forms pages.
            LoadApplication(new App(new AndroidInitializer()));
        }
    }

    /// <summary>
    /// Registers the platform services that view models take by constructor.
    /// </summary>
    public class AndroidInitializer : IPlatformInitializer
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Register, unlike RegisterSingleton, gives a new instance each time one is resolved.
            containerRegistry.Register<IDeviceInfo, DeviceInfo>();
            containerRegistry.Register<INetworkService, NetworkService>();
            containerRegistry.Register<IFileAccessService, FileAccessService>();
            containerRegistry.Register<IAppVersionProvider, AppVersionProvider>();
        }
    }
}
