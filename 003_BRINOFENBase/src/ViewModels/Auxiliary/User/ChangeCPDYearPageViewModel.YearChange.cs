/*
 * Advances the signed-in user's CPD year by one, then hides step one and shows step two, where
 * SecondStepTitle and SecondStepMessage report the outcome. TappedExitButton goes back and passes
 * shouldReload=true to the previous page.
 */
using System;
using System.Threading.Tasks;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Models.Structure;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.Auxiliary.User
{
    public partial class ChangeCPDYearPageViewModel : BaseViewModel
    {
        private async Task InitiateCPDYearChange()
        {
            AppUser user = default;
            try
            {
                // This call sits outside the inner catch. An exception here escapes the method,
                // and the step flags at the end are never switched.
                user = _contentRepository.GetCurrentUser();
                try
                { 
                    // int.Parse throws on a null or non-numeric CPDYear. The inner catch logs the
                    // error, nothing is saved, and step two shows whatever title and message it
                    // already held.
                    int newCpdYear = int.Parse(user.CPDYear) + 1;
                     DateTime utcDate = DateTime.UtcNow;

                    // Refuses only when the stored year is already past the current UTC year. With
                    // current year N, a stored N gives N+1 and proceeds, while a stored N+1 gives
                    // N+2 and is refused.
                    if (utcDate.Year + 1 < newCpdYear)
                    {
                        SecondStepTitle = "Unable to start new CPD year";
                        SecondStepMessage = "You have already started your new CPD year and are unable to start another at this point.";
                    }
                    else
                    {
                        // Both the CPD year and the active CPD year take the new value before the
                        // user is saved.
                        user.CPDYear = newCpdYear.ToString();
                        user.ActiveCPDYear = newCpdYear.ToString();
                        _contentRepository.SaveUserInfo(user);

                        SecondStepTitle = "New CPD year started";
                        SecondStepMessage = "You have successfully started your new CPD year and can begin adding records. Your previous years CPD records and points have been archived and can be accessed using the CPD archive button.";
                    }

                }
                catch (Exception ex)
                {
                   await _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
                }
            }
            finally
            {
               user = null;
            }

            IsStepOneVisible = false;
            IsStepTwoVisible = true;
        }

        private async Task TappedExitButton()
        {
            NavigationParameters navParams = new NavigationParameters("shouldReload=true");
            await _navigationService.GoBackAsync(navParams);
        }
    }
}
