using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// Change of the CPD year: the new year, then a confirmation step.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangeCPDYearPage : ContentPage
    {
        public ChangeCPDYearPage()
        {
            InitializeComponent();
        }
    }
}
