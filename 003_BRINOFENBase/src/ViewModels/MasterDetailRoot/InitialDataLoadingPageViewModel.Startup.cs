/*
 * Decides at startup whether initial content must be downloaded before the main carousel is shown.
 * Without the onboarding flag and with a network connection, it checks the purchase subscription
 * and runs the migration scripts. If migration reports completion or no root node is stored, it
 * downloads the initial data pack for each current content type. DoGoToRoot then either resets
 * navigation to the carousel, marking offline starts, or goes back. Exceptions raised in
 * OnNavigatedTo's try block are posted to the error log.
 */
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using System;
using System.Threading.Tasks;
using Prism.Services;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.MasterDetailRoot
{
    public partial class InitialDataLoadingPageViewModel : BaseViewModel
    {
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            try
            {
                // With the onboarding flag, only the wizard flag is set from the
                // DisplayStartupWizard resource; no network check, download or navigation happens
                // here.
                if (parameters != null && parameters.ContainsKey("showOnboardingScreens"))
                {
                    IsWizardDisplayed = (bool)Application.Current.Resources["DisplayStartupWizard"];
                }
                else
                {
                    // An offline start skips the subscription check, migration and downloads, and
                    // goes straight to root, which then adds connection=no.
                    if (NetworkService.CheckNetworkStatus())
                    {
                        CheckSubscriptionAndUpdateUserStatus();
                        bool migrationComplete = new MigrationManager(_contentRepository).ExecuteMigrationScripts();
                        bool hasMissingRootNode = string.IsNullOrWhiteSpace(_contentRepository.GetRootNodeId());

                        var contentManager = new ContentManager(_contentRepository, _eventAggregator, _analytics,
                            _dialogService, _errorLog);

                        // Either a completed migration or a missing root node id is enough to
                        // trigger the download.
                        if (migrationComplete || hasMissingRootNode)
                        {
                            IsWizardDisplayed = (bool)Application.Current.Resources["DisplayStartupWizard"];

                            IsDownloadingInitialContent = true;

                            var downloads = GetCurrentAppContentTypes();
                            foreach (var type in downloads)
                            {
                                // Content types are downloaded one after another, each awaited
                                // before the next starts.
                                await contentManager.DownloadInitialDataPack(type);
                            }

                            IsDownloadingInitialContent = false;

                            // When the wizard is shown, this method does not navigate after the
                            // download.
                            if(!IsWizardDisplayed) DoGoToRoot();
                        }
                        else
                        {
                            DoGoToRoot();
                        }
                    }
                    else
                    {
                        DoGoToRoot();
                    }
                }
            }
            catch (Exception ex)
            {
                await _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
            }
        }

        private async void DoGoToRoot()
        {
            // While the download runs, a call only hides the wizard and returns without
            // navigating.
            if (IsDownloadingInitialContent)
            {
                IsWizardDisplayed = false;
                return;
            }

            var root = MXConstants.ROOT_NODE;

            if (!NetworkService.CheckNetworkStatus())
            {
                await _navigationService.NavigateAsync(
                    "/MXMasterDetailPage/BaseNavigationPage/MasterCarousel?nodeId=" + root + "&connnection=no");
                return;
            }


            // When the loading page is the whole navigation path, an absolute URI replaces the
            // stack with the carousel; otherwise the page sits on top of an existing stack and
            // just goes back.
            if (_navigationService.GetNavigationUriPath() == "/InitialDataLoadingPage")
            {
                await _navigationService.NavigateAsync("/MXMasterDetailPage/BaseNavigationPage/MasterCarousel?nodeId=" + root);
                return;
            }

            await _navigationService.GoBackAsync();
        }

        private async Task CheckSubscriptionAndUpdateUserStatus()
        {
            try
            {
                var stillActive = await _inAppPurchaseService.WasItemPurchasedAndStillActive();
                // An active purchase leaves the stored user untouched.
                if (stillActive) return;
                var user = await _contentRepository.GetCurrentUserAsync();
                // Only a stored user whose login type matches the in-app purchase type loses
                // authorization; a missing user or any other login type is left as is.
                if (user == null || user.LoginType != _inAppPurchse) return;
                user.IsAuthorized = false;
                _contentRepository.SaveUserInfo(user);
            }
            catch (Exception ex)
            {
                await _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
            }
        }
    }
}
