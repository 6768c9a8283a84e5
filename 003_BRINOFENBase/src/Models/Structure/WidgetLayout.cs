namespace BRINOFEN.Base.Models.Structure
{
    /// <summary>
    /// Row of the WidgetLayout table. A layout row (Id) points at its container widget (WidgetId);
    /// the rows whose ParentId is that layout id place the layout's widgets, each with the content
    /// node ids it shows.
    /// </summary>
    public class WidgetLayout : IContentNode
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string WidgetId { get; set; }
        public string ContentNodeIds { get; set; }
    }
}
