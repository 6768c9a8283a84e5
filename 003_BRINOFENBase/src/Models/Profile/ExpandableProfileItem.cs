/*
 * Bindable rows and group headers for the profile page's expandable lists. A profile item carries
 * a dated entry tied to an article and exposes a formatted date string. Both the item and the
 * group raise PropertyChanged("Selected") when Selected is set.
 */
using System;
using System.ComponentModel;

namespace BRINOFEN.Base.Models.Profile
{
    public partial class ExpandableProfileItem : INotifyPropertyChanged
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string ArticleId { get; set; }
        public string Title { get; set; }
        public DateTime Date { get; set; }

        public string DateText
        {
            get
            {
                // In a custom format, "/" is replaced by the current culture's date separator. An
                // unset Date gives "01/01/0001".
                return Date.ToString("dd/MM/yyyy");
            }
        }

        public bool Selected 
        { 
            get
            {
                return this._selected;
            }
            set
            {
                this._selected = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Selected"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public partial class LearningItemGroup : INotifyPropertyChanged
    {
        // For managing parent category display in the profile page in the event that all children are hidden

        public LearningItem Category { get; set; }

        /// <summary>
        /// Setting this notifies only the group itself. It does not change the Selected state of
        /// any child items.
        /// </summary>
        public bool Selected
        {
            get
            {
                return this._selected;
            }
            set
            {
                this._selected = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Selected"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
