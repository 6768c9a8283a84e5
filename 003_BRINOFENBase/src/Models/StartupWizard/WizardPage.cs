using Xamarin.Forms;

namespace BRINOFEN.Base.Models.StartupWizard
{
    /// <summary>
    /// One slide of the onboarding wizard: the app's image "wizardpage" + PageNumber.
    /// </summary>
    public class WizardPage : NodeBase
    {
        public int PageNumber { get; set; }

        public override View LoadSelf()
        {
            return new Image
            {
                Source = "wizardpage" + PageNumber,
                Aspect = Aspect.AspectFit
            };
        }
    }
}
