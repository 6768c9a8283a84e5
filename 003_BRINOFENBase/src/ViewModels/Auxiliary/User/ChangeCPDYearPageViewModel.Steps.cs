namespace BRINOFEN.Base.ViewModels.Auxiliary.User
{
    public partial class ChangeCPDYearPageViewModel
    {
        /// <summary>What the confirmation step says: the year the records will be counted in from now on.</summary>
        string SetSecondStepMessage()
        {
            return string.IsNullOrWhiteSpace(CpdYear)
                ? "Enter the CPD year you want to change to."
                : $"Your CPD year will be {CpdYear}. New records and points will count towards {CpdYear}. Tap change again to confirm.";
        }
    }
}
