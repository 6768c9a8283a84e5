namespace BRINOFEN.Base.Models
{
    /// <summary>
    /// A widget's StyleProperties JSON (Widget.StyleProperties): the colours as hex strings
    /// ("#0093D0") and the static title text.
    /// </summary>
    public class WidgetSettings
    {
        public string StaticTitleText { get; set; }
        public string StaticTitleColor { get; set; }
        public string StaticTitleUderlineColor { get; set; }
        public string FolderTitleColor { get; set; }
        /// <summary>Header colours of the groups, used in turn.</summary>
        public string[] GroupingColors { get; set; }
        public string GroupingTitleColor { get; set; }
        public string ChildItemTitleColor { get; set; }
    }
}
