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
    /// Popup that sends the user to the store review page or closes itself; it keeps no state of
    /// its own beyond the injected services.
    /// </summary>
    public class RateAppPopupPageViewModel : BaseViewModel, INavigationAware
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

            OnRateApp = new DelegateCommand(DoRateApp);
            ClosePage = new DelegateCommand(DoClosePage);
        }

        private async void DoClosePage()
        {
            await _navigationService.GoBackAsync();
        }

        private async void DoRateApp()
        {
             // The "bundleId" resource must exist in the application resources, otherwise the
             // indexer throws before the store page opens.
             CrossStoreReview.Current.OpenStoreReviewPage(Xamarin.Forms.Application.Current.Resources["bundleId"].ToString());
        }
    }
}
