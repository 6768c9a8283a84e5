using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Models.Structure;
using Prism.Commands;

namespace BRINOFEN.Base.ViewModels.Auxiliary.Cpd.ProfilePages
{
    /// <summary>The commands of a profile category's header (expand) and of its rows (open).</summary>
    public abstract partial class BaseProfilePageViewModel
    {
        public DelegateCommand<NewGrouping<LearningItemGroup, ExpandableProfileItem>> ExpandClicked { get; set; }
        public DelegateCommand<ExpandableProfileItem> ItemClicked { get; set; }
    }
}
