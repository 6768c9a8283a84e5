using System;
using System.Threading.Tasks;
using BRINOFEN.Base.Models.Util;

namespace BRINOFEN.Base.ViewModels.Auxiliary.Cpd.ProfilePages
{
    /// <summary>
    /// ViewModel for the profile page.
    /// </summary>
    public class SyIProfilePageViewModel : BaseProfilePageViewModel
    {
        /// <summary>
        /// Reloads the page or changes the CPD year depending on the navigation parameters.
        /// </summary>
        /// <param name="parameters">Parameters.</param>
        public override async Task OnNavigatedTo(Prism.Navigation.NavigationParameters parameters)
        {
            // Any failure while reading parameters or reloading is sent to the error log rather
            // than rethrown, so navigation back to this page never throws.
            try
            {
                // The three parameter sets are checked in order and only the first match acts, so
                // "shouldReload" takes precedence over a section update or a year selection.
                if (parameters != null && parameters.ContainsKey("shouldReload"))
                {
                    // The value must be the string "true"; a boolean stored under this key would
                    // fail the cast and go to the error log.
                    if ((string)parameters["shouldReload"] == "true")
                        RefreshPage(false);

                }
                else if (parameters != null && parameters.ContainsKey("key_update_sections") && (bool)parameters["key_update_sections"])
                {
                    RefreshPage(false);
                }
                else if (parameters != null
                    && parameters.ContainsKey("selectedItemName") && parameters.ContainsKey("selectedItemValue"))
                    ChangeCPDYearAndReloadPage((string)parameters["selectedItemName"]);

            }
            catch (Exception ex)
            {
                await _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Change year
        /// </summary>
        /// <returns></returns>
        public async Task ChangeCPDYear()
        {
            var items = new System.Collections.Generic.List<SelectListItem>();
            foreach (var item in GetAllDistinctCPDYears())
            {
                items.Add(new SelectListItem()
                {
                    Id = "cpd",
                    Name = item.ToString(),
                    Value = item
                });

            }

            // The list is sent as JSON inside a query string, so each year's text must survive
            // query parsing.
            var param = new Prism.Navigation.NavigationParameters($"title=Select CPD year&items={Newtonsoft.Json.JsonConvert.SerializeObject(items)}");
            await _navigationService.NavigateAsync("SelectListPage", param);
        }

        /// <summary>
        /// Navigate to CPD year selection
        /// </summary>
        /// <returns></returns>
        public async Task ChangeCPDYearPage()
        {
            await _navigationService.NavigateAsync("ChangeCPDYearPage");

        }
    }
}
