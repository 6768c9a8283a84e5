using System;
using BRINOFEN.Base.ViewModels.Auxiliary.Cpd;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// The CPD options popup: the article's MCQ test or a new CPD record of one of the five form types.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CpdOptionsPage : PopupPage
    {
        public CpdOptionsPage()
        {
            InitializeComponent();
        }

        CpdOptionsPageViewModel ViewModel => (CpdOptionsPageViewModel)BindingContext;

        void OnMcqTest(object sender, EventArgs e) => ViewModel.GoToMcqTest();
        void OnReflection(object sender, EventArgs e) => ViewModel.AddReflection();
        void OnAppliedOrCritical(object sender, EventArgs e) => ViewModel.NewAppliedOrCriticalAppraisal();
        void OnEducationActivity(object sender, EventArgs e) => ViewModel.AddEducationActivity();
        void OnOutsideWork(object sender, EventArgs e) => ViewModel.AddActivityOutsideWork();
        void OnInWork(object sender, EventArgs e) => ViewModel.AddActivityInWork();
        void OnClose(object sender, EventArgs e) => ViewModel.ClosePopup();
    }
}
