/*
 * Holds the navigation and record-list helpers for the profile page. Tapping a record first
 * confirms it still exists in the content repository. It then opens either the MCQ result page or
 * the generic form page, depending on the item's Type. GetChildItems builds one form's list items
 * from the user's stored records. Each item's Type is the form id it was loaded under, which is
 * what the MCQ check compares.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Models.Structure;
using BRINOFEN.Base.Services.UserData;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Newtonsoft.Json;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BRINOFEN.Base.ViewModels.Auxiliary.User
{
    public partial class ProfilePageViewModel : BaseViewModel
    {
        #region -- Private helpers --

        private async Task ExportCPDUserContent()
        {
            await _navigationService.NavigateAsync("ExportSummaryPage");
        }

        private async Task TappedCpdOptionsButton()
        {
            await _navigationService.NavigateAsync("CpdOptionsPage");
        }

        public async Task TappedUserEdit()
        {
            await _navigationService.NavigateAsync("EditProfilePage");
        }

        private async Task TappedRecord(ExpandableProfileItem item)
        {
            // When the record is missing, the user gets an alert and the sections are rebuilt
            // through InitSections instead of navigating.
            if (_contentRepository.GetUserContentForId(item.Id) == null)
            {
                await _dialogService.DisplayAlertAsync("Record updating", "Your record is updating. Please try again.", "OK");
                InitSections();
            }
            else
            {
                OpenRespectiveForm(item);
            }
        }

        private async void OpenRespectiveForm(ExpandableProfileItem item)
        {
            // Type holds the id passed to GetChildItems, so this branch runs only when that id
            // equals the MCQ enum name. MCQ results are looked up by article id under a_id, and
            // other forms by record id under key_form_id.
            if (item.Type.Equals(FormType.MCQ.ToString()))
            {
                NavigationParameters navigationParams = new NavigationParameters();
                navigationParams.Add("a_id", item.ArticleId);
                // Exceptions from this navigation are caught and discarded; the generic-form
                // navigation below has no handler.
                try
                {
                    await _navigationService.NavigateAsync("McqResultPage", navigationParams);

                }
                catch (Exception ex)
                {
                    var error = ex.Message;

                }
            }
            else
            {
                NavigationParameters navigationParams = new NavigationParameters();
                navigationParams.Add("key_form_id", item.Id);
                await _navigationService.NavigateAsync("GenericFormPage", navigationParams);
            }
        }

        async Task HandleExpandableProfileItemTap(Models.Structure.NewGrouping<LearningItemGroup, ExpandableProfileItem> category)
        {
            await PopulateCategoryItems(category);
        }

        async Task<List<ExpandableProfileItem>> GetChildItems(string id)
        {
            // Records are fetched for the given form id and the current User's id, so User must be
            // set before this runs.
            List<UserContent> filteredLearningContent = await _contentRepository.GetUserFormRecordsAsync(id, User.Id);

            List<ExpandableProfileItem> learningItems = new List<ExpandableProfileItem>();

            foreach (var item in filteredLearningContent)
            {
                // Each record's raw UpdateDate is passed to the repository's LogError before it is
                // parsed.
                _contentRepository.LogError("userContentTimeStamp", item.UpdateDate);

                // DateTime.Parse uses the current culture and throws on an unparseable UpdateDate,
                // which ends the whole call without returning a list.
                learningItems.Add(new ExpandableProfileItem()
                {
                    Id = item.Id,
                    ArticleId = item.ArticleId,
                    Type = id,
                    Title = item.Name,
                    Date = DateTime.Parse(item.UpdateDate)
                });
            }

            return learningItems;
        }

        #endregion
    }
}
