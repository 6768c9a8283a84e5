namespace BRINOFEN.Base.Models
{
    /// <summary>
    /// The app's interface options, read from the application resources. The widgets create one
    /// for themselves.
    /// </summary>
    public class UISettings
    {
    }
}
