using System;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.ViewModels.Auxiliary.Cpd;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// The article's MCQ test: each statement answered true or false, then submitted for the score.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class McqPage : ContentPage
    {
        public McqPage()
        {
            InitializeComponent();
        }

        void OnTrue(object sender, EventArgs e) => Answer(sender, true);
        void OnFalse(object sender, EventArgs e) => Answer(sender, false);

        void Answer(object sender, bool answer)
        {
            if (BindingContext is McqPageViewModel viewModel && (sender as BindableObject)?.BindingContext is TestQuestion question)
                viewModel.Answer(question, answer);
        }
    }
}
