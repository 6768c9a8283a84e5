/*
 * Sizes a profile section to fit its grouped items. CalculateHeight counts the rows across all
 * groups and sets Height, which raises a notification. It also picks a frame style from the app
 * resources. Categories_CollectionChanged recalculates whenever it is attached to a collection's
 * change event.
 */
using System.ComponentModel;
using System.Collections.Specialized;

using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Structure;

using Xamarin.Forms;

namespace BRINOFEN.Base.Models.Profile
{
    public partial class ProfileSection : INotifyPropertyChanged
    {
        public int RowHeight { get; set; }
        public int CushionPadding { get; set; }
        public int HeaderHeight { get; set; }
        public Style FrameStyle 
        { 
            get
            {
                return this._frameStyle;
            }
            set
            {
                this._frameStyle = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FrameStyle"));
            }
        }

        public ItemsChangeObservableCollection<NewGrouping<LearningItemGroup, ExpandableProfileItem>> Categories { get; set; }
        public string CategoryIcon { get; set; }
        
        public int Height 
        { 
            get
            {
                return this._height;
            }
            set
            {
                this._height = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Height"));
            }
        }
 
        public event PropertyChangedEventHandler PropertyChanged;

        public void CalculateHeight()
        {
            // With no categories, Height becomes 0 and FrameStyle is left as it was.
            if (this.Categories == null || this.Categories.Count == 0)
            {
                this.Height = 0;
            }
            else
            {
                int rowCount = 0;

                foreach (NewGrouping<LearningItemGroup, ExpandableProfileItem> cat in this.Categories)
                {
                    rowCount += cat.Count;
                }

                SetFrameStyle(rowCount);
                // Each row takes RowHeight plus CushionPadding. For example, with header 40, row
                // 50, padding 10 and groups of 3 and 2 rows, the result is 40 + 5 × 60 = 340. If
                // every group is empty, the result is just HeaderHeight.
                this.Height = this.HeaderHeight + (rowCount * (this.RowHeight + this.CushionPadding));
            }
        }

        private void SetFrameStyle(int count)
        {
            // If the key is absent, the resource dictionary indexer throws. A count of 0, meaning
            // groups that exist but have no rows, selects listFrame.
            this.FrameStyle = count > 0 ? (Style)App.Current.Resources["lightFrame"] : (Style)App.Current.Resources["listFrame"];
        }

        /// <summary>
        /// Fires on any change kind and ignores the event arguments, recounting every group.
        /// </summary>
        public void Categories_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {            
            CalculateHeight();
        }
    }
}
