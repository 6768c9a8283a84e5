using System.ComponentModel;
using Xamarin.Forms;

namespace BRINOFEN.Base.Models
{
    /// <summary>
    /// A home-page widget: built by class name from a Widget row (MasterCarouselViewModel
    /// BuildWidgetsLayout), given the widget row's Id, the node the page shows (ParentNodeId, put into
    /// the row's DataQuery for [NODE_ID]) and whether that node is a group, then asked for its view.
    /// </summary>
    public abstract class WidgetBase : INotifyPropertyChanged
    {
        public string Id { get; set; }
        public string ParentNodeId { get; set; }
        public bool IsGroup { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Builds the widget's view from its row and the database.</summary>
        public abstract View LoadSelf();

        /// <summary>Drops the event subscriptions the widget made.</summary>
        public abstract void Cleanup();

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
