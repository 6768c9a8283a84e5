/*
 * Backs a page that offers a list of options to pick from. The options come from the repository
 * when navigation supplies a form question "id", or directly as a JSON array under "items"
 * together with a "title". Choosing one goes through DoItemSelected to SaveAndReturn. Building the
 * view model pushes one navigation analytics event.
 */
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Models.Util;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels
{
    public partial class SelectListPageViewModel : BaseViewModel
    {
        private IPageDialogService _dialogService;
        private Repository _contentRepository;
        private readonly IAnalytics _analytics;

        public const string PAGE_NAME = "SelectListPage";

        private string _title;
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private List<SelectListItem> _items;
        public List<SelectListItem> Items
        {
            get { return _items; }
            set { SetProperty(ref _items, value); }
        }

        public DelegateCommand ClosePage { get; set; }
        /// <summary>
        /// Set from the "id" parameter; it stays empty when the options arrive through "items".
        /// </summary>
        string SelectListQuestionId = string.Empty;

        public SelectListPageViewModel(INavigationService navigationService, IPageDialogService dialogService,Repository contentRepository, IAnalytics analytics) : base(navigationService)
        {
            _dialogService = dialogService;
            _contentRepository = contentRepository;
            _analytics = analytics;
            _dialogService = dialogService;

            ClosePage = new DelegateCommand(DoClosePage);
            PushEvent();
        }

        public override void OnNavigatingTo(INavigationParameters parameters)
        {
            // The "id" route takes precedence: when both keys are present, the early return means
            // "items" is ignored.
            if (parameters != null && parameters.ContainsKey("id"))
            {
                SelectListQuestionId = (string)parameters["id"];
                Title = _contentRepository.GetFormQuestionTextById(SelectListQuestionId);
                InitSelectListItems(SelectListQuestionId);
                return;
            }

            // Here the caller supplies the options JSON, and "title" must be present because it is
            // read without a check.
            if (parameters != null && parameters.ContainsKey("items"))
            {
                var options = JsonConvert.DeserializeObject<List<SelectListItem>>((string)parameters["items"]);                
                Title = (string)parameters["title"];
                Items = options;
                return;
            }
        }

        /// <summary>
        /// Blank or whitespace options leave Items unchanged, and any exception from the lookup or
        /// the parsing is swallowed, also leaving Items as it was.
        /// </summary>
        private void InitSelectListItems(string id)
        {
            try
            {
                string selectListOptions = _contentRepository.GetFormSelectListOptionsForId(id);
                if (string.IsNullOrWhiteSpace(selectListOptions)) return;

                // The stored options are a JSON array of SelectListItem, the same shape accepted
                // through the "items" parameter.
                Items = JsonConvert.DeserializeObject<List<SelectListItem>>(selectListOptions);
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Returns the chosen item to the previous page (see SaveAndReturn for the keys).
        /// </summary>
        public async void DoItemSelected(SelectListItem selectedItem)
        {
            await SaveAndReturn(selectedItem);
        }

        private void DoClosePage()
        {
            _navigationService.GoBackAsync();
        }

        /// <summary>
        /// Records the page opening with key "opened_page", value "opened_page_selectlist" and the
        /// current user's id.
        /// </summary>
        private void PushEvent()
        {
            AnalyticsEvent analyticsEvent = new AnalyticsEvent();
            analyticsEvent.Key = "opened_page";
            analyticsEvent.Value = "opened_page_selectlist";
            analyticsEvent.UserInfoKey = "user_authentication_id";
            analyticsEvent.UserInfoValue = this._contentRepository.GetCurrentUserId();

            this._analytics.PushNavigationEvent(analyticsEvent);
        }
    }
}
