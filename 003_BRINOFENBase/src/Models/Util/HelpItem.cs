namespace BRINOFEN.Base.Models.Util
{
    /// <summary>
    /// One entry of the help page, read from the JSON list in the HelpPageJson (or CPDInfoJson)
    /// settings row: [{"Title": "...", "Description": "..."}, ...].
    /// </summary>
    public class HelpItem
    {
        public string Title { get; set; }
        public string Description { get; set; }
    }
}
