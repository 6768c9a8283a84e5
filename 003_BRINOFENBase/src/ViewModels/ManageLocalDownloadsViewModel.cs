using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;

namespace BRINOFEN.Base.ViewModels
{
    public partial class ManageLocalDownloadsViewModel : BaseViewModel
    {
        #region Fields
        private readonly Repository _contentRepository;
        private readonly IEventAggregator _eventAggregator;
        private readonly IPageDialogService _dialogService;
        private ObservableCollection<DeletableFolder> _downloadedItems;
        #endregion

        #region Constructors
        public ManageLocalDownloadsViewModel(INavigationService navigationService, Repository contentRepository, IEventAggregator eventAggregator, IPageDialogService dialogService)
            : base(navigationService)
        {
            _contentRepository = contentRepository;
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;

            DeleteSelectedItem = new DelegateCommand<string>(DoDeleteSelectedItem);
            ClosePage = new DelegateCommand(DoClosePage);
        }
        #endregion

        #region Commands
        public DelegateCommand<string> DeleteSelectedItem { get; set; }

        public DelegateCommand ClosePage { get; set; }
        #endregion

        #region Properties
        public ObservableCollection<DeletableFolder> DownloadedItems
        {
            get => _downloadedItems;
            set
            {
                SetProperty(ref _downloadedItems, value);
            }
        }
        #endregion

        #region Methods
        public override async void OnNavigatingTo(INavigationParameters parameters)
        {
            await SetFolders();
        }

        private async void DoDeleteSelectedItem(string folderId)
        {
            bool answer = await _dialogService.DisplayAlertAsync("Warning", "This item is already donwloaded. Do you want to delete the files?", "YES", "No");

            if (answer)
            {
                // The confirmed delete goes through the written delete path (DeleteFolders), which
                // removes the rows and image files and refreshes the menu and home.
                await DeleteFolders(folderId);

                if (DownloadedItems.Count == 0)
                {
                    _navigationService.GoBackAsync();
                }
            }
        }

        private void DoClosePage()
        {
            _navigationService.GoBackAsync();
        }
        #endregion

        #region Event Handlers
        #endregion
    }
}
