/*
 * Code-behind for a compiled XAML resource dictionary; its constructor only loads the XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BaseSettings : ResourceDictionary
    {
        public BaseSettings()
        {
            InitializeComponent();
        }
    }
}
