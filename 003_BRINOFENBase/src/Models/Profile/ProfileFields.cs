using Xamarin.Forms;

namespace BRINOFEN.Base.Models.Profile
{
    // Backing fields of the profile page's models (the pattern of FormQuestion.Fields.cs).
    public partial class ExpandableProfileItem
    {
        private bool _selected;
    }

    public partial class LearningItemGroup
    {
        private bool _selected;
    }

    public partial class ProfileSection
    {
        private Style _frameStyle;
        private int _height;

        public ProfileSection()
        {
            Categories = new Structure.ItemsChangeObservableCollection<Structure.NewGrouping<LearningItemGroup, ExpandableProfileItem>>();
        }
    }

    /// <summary>A category of the profile page: a form type's Id and the title shown for it.</summary>
    public class LearningItem
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string ParentId { get; set; }
    }
}
