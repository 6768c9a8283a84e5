using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// A form (note, bookmark or CPD record): its questions, save, delete and the way back to the
    /// article.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GenericFormPage : ContentPage
    {
        public GenericFormPage()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Long text, e-mail and list questions open their own page; the others are typed in place.
    /// </summary>
    public class FormQuestionTemplateSelector : DataTemplateSelector
    {
        public DataTemplate Inline { get; set; }
        public DataTemplate SubPage { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            switch ((item as FormQuestion)?.InputType)
            {
                case GenericFormPageViewModel.LONG_TEXT_INPUTTYPE:
                case GenericFormPageViewModel.VERIFIED_EMAIL_INPUTTYPE:
                case GenericFormPageViewModel.SELECTLIST_INPUTTYPE:
                case GenericFormPageViewModel.SELECTLIST_FORMTYPE:
                    return SubPage;
                default:
                    return Inline;
            }
        }
    }
}
