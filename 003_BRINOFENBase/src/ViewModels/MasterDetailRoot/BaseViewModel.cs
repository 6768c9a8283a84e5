using BRINOFEN.Base.Services.Interfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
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

        // Navigation parameter keys shared by the pages that open an article's notes, forms and
        // CPD options.
        // The spellings are those the profile and CPD pages send as text ("key_form_type",
        // "key_form_id"); the form page reads the redirect flag under its own name.
        public const string KEY_ARTICLE_ID = "key_article_id";
        public const string KEY_IS_FROM_ARTICLE = "key_is_from_article";
        public const string KEY_IS_REDIRECTED_FROM_ARTICLE = KEY_IS_FROM_ARTICLE;
        public const string KEY_FORM_TYPE = "key_form_type";
        public const string KEY_FORM_ID = "key_form_id";

        // Services of the pages built on the repository (forms, CPD); null for the others.
        protected readonly Repository _contentRepository;
        protected readonly IEventAggregator _eventAggregator;
        protected readonly IErrorLog _errorLog;
        protected readonly IPageDialogService _dialogService;

        /// <summary>The article a form, test or CPD page belongs to; empty when none.</summary>
        public string ArticleId { get; set; }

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

        public BaseViewModel(Repository contentRepository, INavigationService navigationService) : this(navigationService)
        {
            _contentRepository = contentRepository;
        }

        public BaseViewModel(INavigationService navigationService, Repository contentRepository, IEventAggregator eventAggregator, IErrorLog errorLog, IPageDialogService dialogService) : this(navigationService)
        {
            _contentRepository = contentRepository;
            _eventAggregator = eventAggregator;
            _errorLog = errorLog;
            _dialogService = dialogService;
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
