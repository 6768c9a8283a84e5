using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using System;

namespace BRINOFEN.Base.ViewModels.MasterDetailRoot
{
    /// <summary>
    /// Shared base: it holds the Prism navigation service and a NavigateCommand that takes a page
    /// name. The navigation hooks are empty, so subclasses override only what they need.
    /// </summary>
    public partial class BaseViewModel : BindableBase, INavigationAware, INavigatedAware, INavigatingAware
    {
        protected readonly INavigationService _navigationService;

        public DelegateCommand<string> NavigateCommand { get; set; }

        string _title;
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public BaseViewModel(INavigationService navigationService)
        {
            _navigationService = navigationService;

            NavigateCommand = new DelegateCommand<string>(Navigate);
            // Title starts empty, not null.
            Title = string.Empty;
        }

        /// <summary>
        /// Callers cannot await this navigation.
        /// </summary>
        public async void Navigate(string name)
        {
            await _navigationService.NavigateAsync(name);
        }

        public async void NavigateBack()
        {
            await _navigationService.GoBackAsync();
        }

        public virtual void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        public virtual void OnNavigatedTo(INavigationParameters parameters)
        {
        }

        public virtual void OnNavigatingTo(INavigationParameters parameters)
        {
        }
    }
}
