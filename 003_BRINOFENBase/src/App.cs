namespace BRINOFEN.Base
{
    /// <summary>
    /// The base library's application-wide registration, kept by the app's container as a
    /// singleton.
    /// </summary>
    public class App
    {
    }
}
