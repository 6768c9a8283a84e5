using Xamarin.Forms;

namespace BRINOFEN.Base.CustomRenderers
{
    /// <summary>
    /// An Editor that the platform renderer draws without the underline; the text editor
    /// behaviours attach to it.
    /// </summary>
    public class EditorNoUnderline : Editor
    {
    }
}
