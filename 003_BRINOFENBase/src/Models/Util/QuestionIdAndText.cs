namespace BRINOFEN.Base.Models.Util
{
    /// <summary>
    /// What TextEditorFocusedBehaviour hands to its command: the focused question's Id, the
    /// editor's text and the character limit for the text editor page.
    /// </summary>
    public class QuestionIdAndText
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public int TextLimit { get; set; }
    }
}
