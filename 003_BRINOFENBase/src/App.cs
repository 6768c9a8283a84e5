namespace BRINOFEN.Base
{
    /// <summary>
    /// The base library's view of the running application: App.Current is the app the phone
    /// started. The app's container registers it as a singleton; nothing resolves it.
    /// </summary>
    public class App : Xamarin.Forms.Application
    {
    }
}
