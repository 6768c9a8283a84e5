/*
 * Holds one learning-form question as a bindable content node. The question text, the answer and
 * the chosen option raise PropertyChanged under their own names when set, so bound form controls
 * refresh. Id, InputType and Options are plain properties that raise nothing when they change.
 */
using System.ComponentModel;

namespace BRINOFEN.Base.Models.Content.Learning
{
    public partial class FormQuestion : IContentNode, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; set; }
        public string InputType { get; set; }
        public string Options { get; set; }

        public string QuestionText 
        { 
            get
            {
                return this._questionText;
            }
            set
            {
                this._questionText = value;
                // The event fires on every set, even when the value is the same, and the
                // null-conditional call skips it when no one has subscribed.
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("QuestionText"));
            }
        }
        public string QuestionAnswer 
        { 
            get
            {
                return this._questionAnswer;
            }
            set
            {
                this._questionAnswer = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("QuestionAnswer"));
            }
        }

        public string SelectedOption
        {
            get
            {
                return this._selectedOption;
            }
            set
            {
                this._selectedOption = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedOption"));
            }
        }
    }
}
