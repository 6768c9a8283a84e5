/*
 * Checks and sends the user's CPD export request, then reports the outcome in UserMessage.
 * PerformExport checks connectivity and the entered email, then gathers the user's content. That
 * content is limited to the stored CPD year when the LimitCPDExportToCurrentYear resource is true.
 * It is serialized with profile details into an ExportSummary JSON string and posted through
 * BaseUserDataManager. Every return path that sets a message hides step one and shows step two, so
 * the second step displays that message. GotItTapped then navigates back.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.User;
using BRINOFEN.Base.Services.UserData;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Newtonsoft.Json;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.Auxiliary.User
{
    public partial class ExportSummaryPopupPageViewModel : BaseViewModel
    {
        private async Task PerformExport()
        {
            UserMessage = string.Empty;

            // Connectivity is checked before the email, so with no network the email prompt is
            // never shown. IsLoading is not yet set, so these early exits have nothing to reset.
            if (!_networkService.IsConnected())
            {
                UserMessage = "Please connect to the internet.";
                IsStepOneVisible = false;
                IsStepTwoVisible = true;
                return;
            }
            else if (string.IsNullOrEmpty(EmailAddress))
            {
                UserMessage = "Please fill in your email address.";
                IsStepOneVisible = false;
                IsStepTwoVisible = true;
                return;
            }

            IsLoading = true;

            var user = await _contentRepository.GetCurrentUserAsync();
            List<UserContent> filteredUserContent = new List<UserContent>();

            if ((bool)Application.Current.Resources["LimitCPDExportToCurrentYear"])
            {
                int year = 0;
                
                // TryParse fails on a null, empty or non-numeric CPDYear, and the export stops
                // instead of filtering by year 0.
                if (!int.TryParse(user.CPDYear, out year))
                {
                    IsLoading = false;
                    UserMessage = "Current year is not set.";
                    IsStepOneVisible = false;
                    IsStepTwoVisible = true;
                    return;
                }

                // Content is filtered to the parsed year for this user; when the resource is
                // false, all of the user's content is taken unfiltered.
                filteredUserContent = GetUserContentForCurrentYear(user.Id, year);
            }
            else
            {
                filteredUserContent = _contentRepository.GetUserContentForUserId(user.Id);
            }

             // An empty list ends the export here, before any payload is built or sent.
             if (filteredUserContent.Count == 0)
            {
                IsLoading = false;
                UserMessage = "You have no content to export.";
                IsStepOneVisible = false;
                IsStepTwoVisible = true;
                return;
            }

            user = await _contentRepository.GetCurrentUserAsync();

            UserInformation userInfo = new UserInformation()
            {
                Name = user.Name,
                VALMEMEXMembershipNumber = user.ValmemexMembershipId,
                GPhCRegistrationNumber = user.GphcNumber,
                AreaOfPractice = user.PracticeArea,
                DateOfRegistration = user.RegisteredDateTime,
                Location = user.Location,
                Email = user.UserEmail,
                VALMEMEXUserId = user.VALMEMEXUserId
            };

            // The whole payload, including every selected content item, goes out as one JSON
            // string. ExportContentType and AppId come from application resources, and AppVersion
            // comes from the repository's database version.
            var summary = JsonConvert.SerializeObject(new ExportSummary()
            {
                Email = EmailAddress,
                UserContent = filteredUserContent,
                UserInfo = userInfo,
                ExportContentType = (int)Application.Current.Resources["CPDContentExportType"],
                AppVersion = _contentRepository.GetCurrentDBVersion(),
                AppId = (string)Application.Current.Resources["RootParentId"]
            });

            string result = String.Empty;

            // When RootParentId still equals this literal, the export goes through
            // the VALMEMEX branch, whose SendUserActivity is BaseUserDataManager's; any other value goes through BaseUserDataManager.
            if ((string)Application.Current.Resources["RootParentId"] == "YOUR-ROOT-PARENT-ID")
            {
                result = await new BaseUserDataManager(_contentRepository, _eventAggregator, _errorLog).SendUserActivity(summary);
            }
            else
            {
                result = await new BaseUserDataManager(_contentRepository, _eventAggregator, _errorLog).SendUserActivity(summary);
            }

            IsLoading = false;

            // PushEvent runs after loading ends, whether or not the send succeeded.
            PushEvent();

            // Success is judged by substring: any response containing OK counts, while null or any
            // other text gives the retry message.
            if (result != null && result.Contains("OK"))
            {
                UserMessage = "Thanks for exporting your CPD. You will recieve an email with your records in due course.";
            }
            else
            {
                UserMessage = "We had a problem exporting your data. Please, try again later.";
            }

            IsStepOneVisible = false;
            IsStepTwoVisible = true;
        }

        private async Task GotItTapped()
        {
            await _navigationService.GoBackAsync();
        }
    }
}
