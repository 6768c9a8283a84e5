namespace BRINOFEN.Base.Models.Structure
{
    /// <summary>
    /// Row of the Settings table: a Key and its Value. A key may have several rows.
    /// </summary>
    public class Settings : IContentNode
    {
        public string Id { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
