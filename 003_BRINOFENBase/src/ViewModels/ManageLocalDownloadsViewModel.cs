using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base.Constants;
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
            DownloadedItems = await GetDownloadedMasterFolders();
        }

        private async Task<ObservableCollection<DeletableFolder>> GetDownloadedMasterFolders()
        {
            var downloadedItems = new ObservableCollection<DeletableFolder>();
            var masterFolders = await _contentRepository.GetDownloadedMasterFolders();

            foreach (var masterFolder in masterFolders.OrderBy(f => f.PublishedDateTime))
            {
                var downloadItem = new DeletableFolder()
                {
                    Id = masterFolder.Id,
                    Title = masterFolder.Title,
                    CoverImageSource = masterFolder.CoverImageSource
                };

                downloadedItems.Add(downloadItem);
            }

            return downloadedItems;
        }

        private async void DoDeleteSelectedItem(string folderId)
        {
            bool answer = await _dialogService.DisplayAlertAsync("Warning", "This item is already donwloaded. Do you want to delete the files?", "YES", "No");

            if (answer)
            {
                var masterFolders = await _contentRepository.GetDownloadedMasterFolders();
                var item = DownloadedItems.FirstOrDefault(f => f.Id == folderId);
                var masterFolderId = masterFolders.FirstOrDefault(f => f.Title == item?.Title)?.Id;

                var folder = _contentRepository.GetFolderById(masterFolderId);

                _contentRepository.DeleteFolderRecursive(folder);

                var documentsPath = PlatformInfo.GetDocumentsFolderPath();
                var folderPath = Path.Combine(documentsPath, masterFolderId);
                if (Directory.Exists(folderPath))
                {
                    Directory.Delete(folderPath, true);

                    var downloadItem = DownloadedItems.FirstOrDefault(f => f.Title == folder.Title);
                    DownloadedItems.Remove(downloadItem);

                    if (DownloadedItems.Count == 0)
                    {
                        _navigationService.GoBackAsync();
                    }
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
