/*
 * Adds a ShowProgress flag to a Folder and raises PropertyChanged named "ShowProgress" on every
 * set, so bound views refresh even when the value is unchanged.
 */
using System.ComponentModel;

namespace BRINOFEN.Base.Models
{
    public partial class DeletableFolder : Folder, INotifyPropertyChanged
    {
        private bool _showProgress;

        public bool ShowProgress
        {
            get { return _showProgress; }
            set
            {
                _showProgress = value;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowProgress"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
