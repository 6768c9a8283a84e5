/*
 * Wraps a menu category with a bindable Selected flag; every set raises PropertyChanged, even when
 * the value does not change.
 */
using BRINOFEN.Base.Models.Menu;
using System.ComponentModel;

namespace BRINOFEN.Base.ViewModels.Menu
{
    public class SelectCategoryViewModel: INotifyPropertyChanged
    {
        bool _selected;

        public MenuCategory Category { get; set; }

        public bool Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                _selected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
