using System;
using System.Threading.Tasks;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Models.Util;

namespace BRINOFEN.Base.ViewModels.Auxiliary.Cpd.ProfilePages
{
    /// <summary>
    /// ViewModel for the profile page.
    /// </summary>
    public partial class SyIProfilePageViewModel : BaseProfilePageViewModel
    {

        /// <summary>
        /// Navigate to CPD year selection
        /// </summary>
        /// <returns></returns>
        public async Task ChangeCPDYearPage()
        {
            await _navigationService.NavigateAsync("ChangeCPDYearPage");

        }

        ProfileSection _sectionFormal;
        ProfileSection _sectionInformal;
    }
}
