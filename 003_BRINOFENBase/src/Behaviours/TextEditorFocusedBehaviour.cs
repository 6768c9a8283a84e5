/*
 * Reports focus on an EditorNoUnderline to a bound Command. Attaching subscribes to Focused, and
 * detaching unsubscribes before calling the base. On focus, the Id comes from the editor's
 * BindingContext only when that context is a FormQuestion; otherwise it stays empty.
 * CommandParameter is declared but not read by the focus handler.
 */
using BRINOFEN.Base.CustomRenderers;
using BRINOFEN.Base.Models.Content.Learning;
using BRINOFEN.Base.Models.Util;
using Xamarin.Forms;

namespace BRINOFEN.Base.Behaviours
{
    /// <summary>
    /// On focus, this behaviour sends Command a QuestionIdAndText holding the FormQuestion Id, the
    /// current editor text and TextLimit.
    /// </summary>
    internal class TextEditorFocusedBehaviour : Behavior<EditorNoUnderline>
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command)
                                    , typeof(System.Windows.Input.ICommand)
                                    , typeof(EditorNoUnderline));

        public System.Windows.Input.ICommand Command
        {
            get
            {
                return (System.Windows.Input.ICommand) GetValue(CommandProperty);
            }
            set
            {
                SetValue(CommandProperty, value);
            }
        }

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(nameof(CommandParameter)
                                    , typeof(object)
                                    , typeof(EditorNoUnderline));

        public object CommandParameter
        {
            get
            {
                return GetValue(CommandParameterProperty);
            }
            set
            {
                SetValue(CommandParameterProperty, value);
            }
        }

        /// <summary>
        /// TextLimit defaults to 15000. This behaviour only passes it along in the payload and does
        /// not enforce it on the editor.
        /// </summary>
        public static readonly BindableProperty TextLimitProperty =
            BindableProperty.Create(nameof(TextLimit)
                                    , typeof(int)
                                    , typeof(EditorNoUnderline)
                                    , 15000);

        public int TextLimit
        {
            get
            {
                return (int) GetValue(TextLimitProperty);
            }
            set
            {
                SetValue(TextLimitProperty, value);
            }
        }

        protected override void OnAttachedTo(EditorNoUnderline bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.Focused += OnFocus;
        }

        protected override void OnDetachingFrom(EditorNoUnderline bindable)
        {
            bindable.Focused -= OnFocus;
            base.OnDetachingFrom(bindable);
        }

        private void OnFocus(object sender, FocusEventArgs args)
        {
            // With no bound Command, the focus event is ignored and no payload is built.
            if (Command == null)
            {
                return;
            }

            var editor = sender as EditorNoUnderline;
            // Stays empty when the editor has no FormQuestion as its binding context, so the
            // receiver must accept an empty Id.
            var questionId = string.Empty;

            if (editor?.BindingContext as FormQuestion != null)
            {
                var bindingContext = editor?.BindingContext as FormQuestion;
                questionId = bindingContext.Id;
            }

            // Text is read at focus time, so it holds the editor's content before the user types.
            var parameter = new QuestionIdAndText
            {
                Id = questionId,
                Text = editor.Text,
                TextLimit = TextLimit
            };

            // The Command gets the built QuestionIdAndText, not CommandParameter.
            Command.Execute(parameter);
        }
    }
}
