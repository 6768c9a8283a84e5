using Xamarin.Forms;

namespace BRINOFEN.Base.CustomRenderers
{
    /// <summary>
    /// A button with rounded corners; its style sets the corner radius (Button.CornerRadius).
    /// </summary>
    public class RoundedCornerButton : Button
    {
    }
}
