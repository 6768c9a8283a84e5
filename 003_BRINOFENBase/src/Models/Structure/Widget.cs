namespace BRINOFEN.Base.Models.Structure
{
    /// <summary>
    /// Row of the Widget table. ClassName names the widget class in BRINOFEN.Base.Models that the
    /// home page builds; StyleProperties is that widget's settings as JSON.
    /// </summary>
    public class Widget : IContentNode
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string StyleProperties { get; set; }
        public string ClassName { get; set; }
        public string DataQuery { get; set; }
    }
}
