using System;
using BRINOFEN.Base.Models.Util;
using BRINOFEN.Base.ViewModels.Auxiliary.Cpd.ProfilePages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// The user's profile: the saved notes and bookmarks, each opening in its form.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProfilePage : ContentPage
    {
        public ProfilePage()
        {
            InitializeComponent();
        }

        void OnNoteTapped(object sender, EventArgs e)
        {
            if (BindingContext is JalberexProfilePageViewModel viewModel && (sender as BindableObject)?.BindingContext is UserDataItem item)
                viewModel.OpenNoteBookmarkForm(item.ArticleId);
        }
    }
}
