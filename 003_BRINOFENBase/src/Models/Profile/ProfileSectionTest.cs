/*
 * Bindable holder of a string collection. SetProperty raises a change notification only when a
 * different collection instance is assigned, not when items change.
 */
using System.Collections.ObjectModel;
using Prism.Mvvm;

namespace BRINOFEN.Base.Models.Profile
{
    public class ProfileSectionTest : BindableBase
    {
        private ObservableCollection<string> _dummyData;

        public ObservableCollection<string> DummyData
        {
            get => _dummyData;
            set => SetProperty(ref _dummyData, value);
        }
    }
}
