namespace BRINOFEN.Base.Messages
{
    /// <summary>
    /// A tapped response popup in an article; it carries nothing, the popup page is fixed.
    /// </summary>
    public class ResponsePopupMessage
    {
    }
}
