/*
 * Export checks connectivity and the entered email, then gathers the current user's content and
 * serializes it, with profile details and app resource values, into an ExportSummary JSON. It
 * sends that JSON through BaseUserDataManager.SendUserActivity. Every path after the CPD-points
 * alert sets UserMessage and switches from step one to step two, so the page always ends on the
 * outcome panel. IsLoading is set before the repository reads and cleared again on each exit that
 * follows it.
 */
#region

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Models.User;
using BRINOFEN.Base.Services.UserData;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Newtonsoft.Json;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

#endregion

namespace BRINOFEN.Base.ViewModels.Auxiliary.User
{
    public partial class ExportSummaryPageViewModel : BaseViewModel
    {
        public async Task Export()
        {
            // The unboxing cast needs this resource to hold an int; the other resource reads below
            // have the same requirement for their cast types.
            var requiredMinimumCPDPoints = (int)Application.Current.Resources["MinRequiredCPDPoints"];
            // A minimum of zero or less turns the check off, and self-only exports are exempt. For
            // example, with a minimum of 35 and 20 overall points on a review export, the alert is
            // shown.
            if (requiredMinimumCPDPoints > 0 && !SendToSelfOnly && UserOvelallPoints < requiredMinimumCPDPoints) 
            {
                await _dialogService.DisplayAlertAsync("Not enough CPD points",
                    $"You need a minimum of {requiredMinimumCPDPoints} points to submit your CPD for review. Please continue adding to your CPD to get more points.",
                    "OK");
            }
            // Clears the message left by any earlier attempt.
            UserMessage = string.Empty;

            // This runs before IsLoading is set, so there is no spinner to clear on this exit.
            if (!_networkService.IsConnected())
            {
                UserMessage = "Please connect to the internet.";
                IsStepOneVisible = false;
                IsStepTwoVisible = true;

                return;
            }
            if (string.IsNullOrEmpty(EmailAddress))
            {
                UserMessage = "Please fill in your email address.";
                IsStepOneVisible = false;
                IsStepTwoVisible = true;

                return;
            }
            IsLoading = true;
            var currentUser = await _contentRepository.GetCurrentUserAsync();

            var exports = new List<UserContent>();
            // The year limit applies only to exports sent for review; a self-only export always
            // takes all of the user's content.
            if ((bool)Application.Current.Resources["LimitCPDExportToCurrentYear"] && !SendToSelfOnly)
            {
                var cpdYear = 0;
                // CPDYear is stored as a string; a null or non-numeric value fails TryParse and
                // ends the export here.
                if (!Int32.TryParse(currentUser.CPDYear, out cpdYear))
                {
                    IsLoading = false;
                    UserMessage = "Current year is not set.";
                    IsStepOneVisible = false;
                    IsStepTwoVisible = true;
                    return;
                }
                exports = GetUserContentForCurrentYear(currentUser.Id, cpdYear);
            }
            else
            {
                exports = _contentRepository.GetUserContentForUserId(currentUser.Id);
            }

            // Whichever query ran, an empty list means there is nothing to send.
            if (exports.Count == 0)
            {
                IsLoading = false;
                UserMessage = "You have no content to export.";
                IsStepOneVisible = false;
                IsStepTwoVisible = true;
                return;
            }

            var currentUserInfo = await _contentRepository.GetCurrentUserAsync();
            var userInfo = new UserInformation
            {
                Name = currentUserInfo.Name,
                VALMEMEXMembershipNumber = currentUserInfo.ValmemexMembershipId,
                GPhCRegistrationNumber = currentUserInfo.GphcNumber,
                AreaOfPractice = currentUserInfo.PracticeArea,
                DateOfRegistration = currentUserInfo.RegisteredDateTime,
                Location = currentUserInfo.Location,
                Email = currentUserInfo.UserEmail,
                VALMEMEXUserId = currentUserInfo.VALMEMEXUserId,
                CPDYear = currentUserInfo.CPDYear,
                ActiveCPDYear = currentUserInfo.ActiveCPDYear
            };

            // AppVersion is the content database version, not the app build.
            var json = JsonConvert.SerializeObject(new ExportSummary
            {
                Email = EmailAddress,
                UserContent = exports,
                UserInfo = userInfo,
                ExportContentType = (int)Application.Current.Resources["CPDContentExportType"],
                AppVersion = _contentRepository.GetCurrentDBVersion(),
                AppId = (string)Application.Current.Resources["RootParentId"],
                SendToSelfOnly = SendToSelfOnly
            });

            var result = string.Empty;
            // The root parent id picks the branch that sends the export; both send through the base
            // manager's SendUserActivity.
            var isValmemexApp = ((string)Application.Current.Resources["RootParentId"] == "2958B82C-F178-4975-924A-D7E4572DF252");
           
            if (isValmemexApp)
            {
                var exportManager = new BaseUserDataManager(_contentRepository, _eventAggregator, _errorLog);
                result = await exportManager.SendUserActivity(json);
            }
            else
            {
                var exportManager = new BaseUserDataManager(_contentRepository, _eventAggregator, _errorLog);
                result = await exportManager.SendUserActivity(json);
            }

            IsLoading = false;

            PushEvent();
            // Success means the response text contains "OK" anywhere; a null response counts as
            // failure. PushEvent has already fired at this point, whatever the outcome.
            if (result != null && result.Contains("OK"))
            {
                UserMessage = "Thanks for exporting your CPD. You will receive an email with your records.";
                IsStepOneVisible = false;
                IsStepTwoVisible = true;
            }
            else
            {
                UserMessage = "We had a problem exporting your data. Please, try again later.";
                IsStepOneVisible = false;
                IsStepTwoVisible = true;
            }
        }

        public async Task BackToCPD()
        {
            await _navigationService.GoBackAsync();
        }
    }
}
