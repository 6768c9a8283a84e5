/*
 * Bindable state for one row of an expandable menu, covering folder kind, selection and download
 * progress. Most flags are stored and raise PropertyChanged under their own name when set.
 * Selected, ShowDownloadButton and ShowDownloadedState are partly or wholly derived from other
 * flags in their getters. Changing a source flag does not notify the derived property, so code
 * that changes IsDownloaded, IsMasterFolder or IsTemplateProxy must also set the derived property
 * for bindings to read it again. PublishedDateTime is parsed from the PublishedDate string each
 * time it is read.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace BRINOFEN.Base.Models.Menu
{
    public partial class ExpandableMenuItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _isMasterFolder;
        private bool _isFolder;
        private bool _isTemplateProxy;
        private bool _selected;
        private bool _isDownloaded;
        private bool _isDownloading;
        private bool _showDownloadButton;
        private bool _showDownloadedState;
        private bool _showQueuedIcon;
        private bool _showProgressBar;

        public string Id { get; set; }
        public string Title { get; set; }
        public string PublishedDate { get; set; }

        /// <summary>
        /// Read-only and never notified, so a binding does not refresh when PublishedDate changes.
        /// </summary>
        public DateTime PublishedDateTime 
        { 
            get
            {
                if (!string.IsNullOrWhiteSpace(this.PublishedDate))
                {
                    // The text must match this pattern exactly, including the three millisecond
                    // digits and the space, or ParseExact throws FormatException. For example, a
                    // value without milliseconds throws.
                    return DateTime.ParseExact(PublishedDate, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                }
                else
                {
                    // Null, empty or whitespace-only text gives default(DateTime), which is
                    // DateTime.MinValue, instead of throwing.
                    return new DateTime();
                }
            } 
        }
        public bool IsMasterFolder
        {
            get
            {
                return this._isMasterFolder;
            }
            set
            {
                this._isMasterFolder = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsMasterFolder"));
            }
        }
        public bool IsFolder
        {
            get
            {
                return this._isFolder;
            }
            set
            {
                this._isFolder = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsFolder"));
            }
        }

        public bool IsTemplateProxy
        {
            get
            {
                return this._isTemplateProxy;
            }
            set
            {
                this._isTemplateProxy = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsTemplateProxy"));
            }
        }

        public bool Selected 
        { 
            get
            {
                // A template proxy always reads as selected, whatever was last assigned. Setting
                // IsTemplateProxy does not raise "Selected", so bound views only update when
                // Selected itself is set.
                return (this._selected || this._isTemplateProxy);
            }
            set
            {
                this._selected = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Selected"));
            }
        }

        public bool IsDownloaded 
        {
            get
            {
                return this._isDownloaded;
            }
            set
            {
                this._isDownloaded = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsDownloaded"));
            }
        }

        public bool IsDownloading
        {
            get
            {
                return this._isDownloading;
            }
            set
            {
                this._isDownloading = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsDownloading"));
            }
        }

        public bool ShowDownloadButton 
        { 
            get
            {
                // The stored _showDownloadButton is never read. A master folder that is not
                // downloaded gives true, and after IsDownloaded becomes true it gives false. The
                // setter only serves to raise the change notification.
                return (!this.IsDownloaded && this.IsMasterFolder);
            }
            set
            {
                this._showDownloadButton = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowDownloadButton"));
            }
        }

        public bool ShowDownloadedState
        {
            get
            {
                // Both the stored flag and IsMasterFolder must be true, so a non-master row never
                // shows the downloaded state.
                return (this._showDownloadedState && this.IsMasterFolder);
            }
            set
            {
                this._showDownloadedState = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowDownloadedState"));
            }
        }

        public bool ShowQueuedIcon
        {
            get
            {
                return this._showQueuedIcon;
            }
            set
            {
                this._showQueuedIcon = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowQueuedIcon"));
            }
        }

        public bool ShowProgressBar
        {
            get
            {
                return this._showProgressBar;
            }
            set
            {
                this._showProgressBar = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowProgressBar"));
            }
        }

        public ExpandableMenuItem()
        {
            // Starts true, so a master folder shows its downloaded state until something sets this
            // to false.
            this._showDownloadedState = true;
        }
    }
}
