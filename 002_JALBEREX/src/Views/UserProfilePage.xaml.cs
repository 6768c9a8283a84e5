using System;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Models.Structure;
using BRINOFEN.Base.ViewModels.Auxiliary.User;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    /// <summary>
    /// The user's CPD profile: the CPD year and its points, and the sections of records (planned and
    /// unplanned learning, MCQ, peer discussion, reflective account, notes and bookmarks).
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserProfilePage : ContentPage
    {
        public UserProfilePage()
        {
            InitializeComponent();
        }

        ProfilePageViewModel ViewModel => (ProfilePageViewModel)BindingContext;

        void OnSectionTapped(object sender, EventArgs e)
        {
            if ((sender as BindableObject)?.BindingContext is NewGrouping<LearningItemGroup, ExpandableProfileItem> section)
                ViewModel.ExpandClicked.Execute(section);
        }

        async void OnRecordTapped(object sender, EventArgs e)
        {
            if ((sender as BindableObject)?.BindingContext is ExpandableProfileItem record)
                await ViewModel.OpenRecord(record);
        }
    }
}
