/*
 * Checks the typed email and its confirmation before going back to the previous page. On a failed
 * check it sets a message and a flag for the view to show. When both checks pass, it sends the
 * question id and the email back as navigation parameters.
 */
using System;
using Prism.Commands;
using Xamarin.Essentials;
using Device = Xamarin.Forms.Device;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Navigation;
using System.Threading.Tasks;

namespace BRINOFEN.Base.ViewModels
{
    public partial class EmailEditorPageViewModel : BaseViewModel
    {
        async Task NavigateBack()
        {
            // validate the email address
            if (!ValidateEmail(EditorText))
            {
                ValidationMessage = "Please add a valid email address.";
                ShowValidationMessage = true;
            }   
            else if (EditorText != ConfirmEditorText)
            {
                // String inequality here is ordinal and case-sensitive, so entries that differ
                // only in letter case also show this message.
                ValidationMessage = "The email doesn't match.";
                ShowValidationMessage = true;
            } 
            else
            {
                var navigationParams = new NavigationParameters();
                navigationParams.Add("testQuestionId", TestQuestionId);
                navigationParams.Add("emailText", EditorText);
                await _navigationService.GoBackAsync(navigationParams);
            }

        }
    }
}
