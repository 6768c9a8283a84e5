using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// One search result's article with the search term marked, and the way on to the article.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchResultDisplayPage : ContentPage
    {
        public SearchResultDisplayPage()
        {
            InitializeComponent();
        }
    }
}
