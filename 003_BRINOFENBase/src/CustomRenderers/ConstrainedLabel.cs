using Xamarin.Forms;

namespace BRINOFEN.Base.CustomRenderers
{
    /// <summary>
    /// A label kept to MaxLines lines; text that does not fit ends with an ellipsis.
    /// </summary>
    public class ConstrainedLabel : Label
    {
        public ConstrainedLabel()
        {
            LineBreakMode = LineBreakMode.TailTruncation;
        }
    }
}
