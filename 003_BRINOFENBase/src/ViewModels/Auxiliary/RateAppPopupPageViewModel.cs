using BRINOFEN.Base.Messages;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Plugin.StoreReview;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.Auxiliary
{
    /// <summary>
    /// Popup that sends the user to the store review page or closes itself (OnYes / OnDeclined record
    /// either answer); it keeps no state of its own beyond the injected services.
    /// </summary>
    public partial class RateAppPopupPageViewModel : BaseViewModel, INavigationAware
    {
        private readonly Repository _contentRepository;
        private readonly IEventAggregator _eventAggregator;
        private readonly IPageDialogService _dialogService;

        public DelegateCommand OnRateApp { get; set; }
        public DelegateCommand ClosePage { get; set; }
           
        public string ArticleId { get; set; }

        public RateAppPopupPageViewModel(INavigationService navigationService,
                                          Repository contentRepository,
                                          IEventAggregator eventAggregator,
                                          IPageDialogService dialogService) : base(navigationService)
        {
            _contentRepository = contentRepository;
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;

            OnRateApp = new DelegateCommand(async () => await OnYes());
            ClosePage = new DelegateCommand(async () => await OnDeclined());
        }
    }
}
