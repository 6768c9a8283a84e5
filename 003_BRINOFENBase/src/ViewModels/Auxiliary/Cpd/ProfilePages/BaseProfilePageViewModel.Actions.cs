/*
 * Handles the profile page's actions: expanding and collapsing category groups of the user's form
 * records, and navigating to the summary, new-record, result, form and edit pages.
 * PopulateCategoryItems flips a group's Selected flag and, when it turns on, fills the group from
 * GetChildItems. GetChildItems can keep only records whose stored date falls in User.CPDYear. The
 * navigation methods pass record ids, article ids or form types to the target pages through
 * NavigationParameters.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Models.Structure;
using Prism.Navigation;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using System.Collections.Generic;
using System.Linq;
using BRINOFEN.Base.Models.Util;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.Auxiliary.Cpd.ProfilePages
{
    public abstract partial class BaseProfilePageViewModel : BaseViewModel
    {
        public async Task OnCategorySelected(NewGrouping<LearningItemGroup, ExpandableProfileItem> category)
        {
            await PopulateCategoryItems(category);
        }

        protected async Task PopulateCategoryItems(NewGrouping<LearningItemGroup, ExpandableProfileItem> category)
        {
            try
            {
                if (category != null)
                {
                    // Flipping before loading means a second tap on an open group collapses it,
                    // and the flag stays flipped even if loading then fails.
                    category.Key.Selected = !category.Key.Selected;
                    var loadedCategory = new NewGrouping<LearningItemGroup, ExpandableProfileItem>(category.Key, new List<ExpandableProfileItem>());

                    if (category.Key.Selected)
                    {
                        // Items are appended to the existing group, which is empty because
                        // collapsing cleared it.
                        foreach (var item in await GetChildItems(category.Key.Category.Id))
                        {
                            category.Add(item);
                            loadedCategory.Add(item);
                        }
                    }
                    else category.Clear();

                    loadedCategory = null;
                }
            }
            catch (Exception ex)
            {
                // Failures from GetChildItems land here, such as JSON, date or year parse errors,
                // so the group stays selected but only partly filled.
                _contentRepository.LogError("crash", ex.Message);
            }
        }

        protected async Task<List<ExpandableProfileItem>> GetChildItems(string id)
        {
           
              
                // Records are fetched for this category id and the current user.
                var items =await _contentRepository.GetUserFormRecordsAsync(id, User.Id);
                var childItems = new List<ExpandableProfileItem>();
                foreach (var item in items)
                {
                    // The year filter applies only when the ShowCPDForCurrentYearOnly resource is
                    // true, and never to the "NotesBookmarks" category.
                    if (id != "NotesBookmarks" && (bool) Application.Current.Resources["ShowCPDForCurrentYearOnly"]) 
                    {
                        // Content holds a JSON list of question answers, and the answer with Id
                        // "14" is read as the record's date.
                        var val = JsonConvert.DeserializeObject<List<LearningQuestionAnswer>>(item.Content)
                            .FirstOrDefault(x => x.Id == "14")?.Answer;

                        // A record is skipped if that answer is missing, cannot be parsed as a
                        // date, or falls in a year other than User.CPDYear; int.Parse throws if
                        // CPDYear is not numeric.
                        if (!DateTime.TryParse(val, out DateTime cpdTakenOn) ||
                            cpdTakenOn.Year != int.Parse(User.CPDYear))
                            continue;
                    }
                    _contentRepository.LogError("userContentTimeStamp", item.UpdateDate);

                    // Type takes the category id, which OnGenericSelected compares with the MCQ
                    // form type name; DateTime.Parse throws on an unparsable UpdateDate.
                    childItems.Add(new ExpandableProfileItem
                    {
                        Id = item.Id,
                        ArticleId = item.ArticleId,
                        Type = id,
                        Title = item.Name,
                        Date = DateTime.Parse(item.UpdateDate)
                    });
                }

                return childItems;
          
        }

        public async Task SubmitForReviewAsync()
        {
            // A whitespace-only name also blocks submission.
            if (string.IsNullOrWhiteSpace(User.Name))
            {
                await _dialogService.DisplayAlertAsync("Missing data", "Please add your full name before you submit your CPD for review", "OK");
            }
            else
            {
                var navigationParams = new NavigationParameters();
                navigationParams.Add("UserOvelallPoints", UserOvelallPoints);
                await _navigationService.NavigateAsync("ExportSummaryPage", navigationParams);
            }
        }

        public async Task NavigateToNewRecordAsync(NavigationParameters obj)
        {
            // The resource flag picks either the selection page or a form opened directly for the
            // CPD select type.
            if ((bool)Application.Current.Resources["UseCPDSelectionPage"])
                await _navigationService.NavigateAsync("CpdOptionsPage");
            else
                OpenFormForType(FormType.CPDFormSelect);
        }

        public async Task OnGenericSelected(ExpandableProfileItem item)
        {
            // MCQ items open their result page by article id, and all other items open the generic
            // form by record id.
            if (item.Type.Equals(FormType.MCQ.ToString()))
            {
                var navigationParams = new NavigationParameters
                {
                    { "a_id", item.ArticleId }
                };

                try
                {
                    // Navigation exceptions are caught here and go no further.
                    await _navigationService.NavigateAsync("McqResultPage", navigationParams);
                }
                catch (Exception ex) { string message = ex.Message; }
            }
            else
            {
                var navigationParams = new NavigationParameters
                {
                    { "key_form_id", item.Id }
                };
                await _navigationService.NavigateAsync("GenericFormPage", navigationParams);
            }
        }

        public async Task OpenFormForType(FormType formType)
        {
            // Passing a form type rather than "key_form_id" opens the generic form for a new
            // record.
            var navigationParams = new NavigationParameters
            {
                { "key_form_type", formType }
            };

            await _navigationService.NavigateAsync("GenericFormPage", navigationParams);
        }

        public async Task EditProfilePage()
        {
            await _navigationService.NavigateAsync("EditProfilePage");
        }
    }
}
