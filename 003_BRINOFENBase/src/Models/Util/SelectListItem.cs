namespace BRINOFEN.Base.Models.Util
{
    /// <summary>
    /// The item a select list hands back: its Id, the Name shown and the Value it stands for (a
    /// points multiplier, or a Form id for the form-type question).
    /// </summary>
    public class SelectedListItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// One option of a select list, as a FormQuestion's Options JSON lists them
    /// ([{"Id":"1","Name":"...","Value":"..."}]); Text is the name shown.
    /// </summary>
    public class SelectListItem : SelectedListItem
    {
        public string Text
        {
            get => Name;
            set => Name = value;
        }
    }
}
