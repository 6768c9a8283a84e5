/*
 * Bindable entry in a media player list. Setting IsCurrent raises PropertyChanged so the view can
 * mark the playing entry. The other properties are plain and raise nothing when they change.
 */
using System.ComponentModel;

namespace BRINOFEN.Base.Models.Util
{
    public partial class MediaPlayerItem : INotifyPropertyChanged
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string ImageUrl { get; set; }
        bool _isCurrent;
        public bool IsCurrent
        {
            get
            {
                return this._isCurrent;
            }
            set
            {
                this._isCurrent = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsCurrent"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
