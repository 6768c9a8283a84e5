using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Models.Structure;
using Newtonsoft.Json;
using BRINOFEN.Base.Events;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Unity;
using Xamarin.Forms;
using Prism.Navigation;

namespace BRINOFEN.Base.ViewModels.Auxiliary.User
{
    /// <summary>
    /// The commands of a section's header (expand) and of its rows (open), and the points of the
    /// user's records in the CPD year.
    /// </summary>
    public partial class ProfilePageViewModel
    {
        public DelegateCommand<NewGrouping<LearningItemGroup, ExpandableProfileItem>> ExpandClicked { get; set; }
        public DelegateCommand<ExpandableProfileItem> ItemClicked { get; set; }

        public DelegateCommand ChangeCpdYear => new DelegateCommand(async () => await _navigationService.NavigateAsync(ChangeCPDYearPageViewModel.PAGE_NAME));

        float _cpdYearPoints;
        /// <summary>The points of the CPD year: the "Points" answers (Id "0") of the records dated (answer "14") in that year.</summary>
        public float CpdYearPoints
        {
            get => _cpdYearPoints;
            set => SetProperty(ref _cpdYearPoints, value);
        }

        SubscriptionToken _cpdYearChanged;

        public override void OnNavigatingTo(INavigationParameters parameters)
        {
            // A change of CPD year (ChangeCPDYearPage) reads the user again, with the points of the new year.
            if (_cpdYearChanged == null && Application.Current is PrismApplication app)
                _cpdYearChanged = app.Container.Resolve<IEventAggregator>().GetEvent<CPDYearChangedMessage>().Subscribe(() =>
                {
                    InitUserInfo();
                    CountCpdYearPoints();
                });
            CountCpdYearPoints();
        }

        /// <summary>With CPD year 2024, records dated 2024-03-01 worth 2 and 2024-05-01 worth 1.5 give 3.5.</summary>
        public void CountCpdYearPoints()
        {
            float points = 0;
            if (User?.Id != null)
            {
                foreach (var record in _contentRepository.GetUserContentForUserId(User.Id).Where(r => !r.Deleted && !string.IsNullOrWhiteSpace(r.Content)))
                {
                    List<LearningQuestionAnswer> answers;
                    try { answers = JsonConvert.DeserializeObject<List<LearningQuestionAnswer>>(record.Content); }
                    catch (JsonException) { continue; } // an MCQ result is not a list of answers
                    var date = answers?.FirstOrDefault(a => a.Id == "14")?.Answer;
                    var value = answers?.FirstOrDefault(a => a.Id == "0")?.Answer;
                    if (DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var taken) && taken.Year == User.CPDPlanYear
                        && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var recordPoints))
                        points += recordPoints;
                }
                User.NumAccruedPoints = points;
            }
            CpdYearPoints = points;
        }

        /// <summary>Opens a record of a section: its form, or the result of its test.</summary>
        public Task OpenRecord(ExpandableProfileItem item) => TappedRecord(item);
    }
}
