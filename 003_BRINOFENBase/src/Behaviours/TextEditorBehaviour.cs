/*
 * Caps an EditorNoUnderline's text at MaxLength and forwards each accepted text change to a bound
 * Command. Attaching subscribes to TextChanged and detaching unsubscribes. When a change pushes
 * the text past the limit, the editor is put back to its previous text, with the handler unhooked
 * for that reset so it does not run again. Accepted changes execute Command with the new text.
 */
using BRINOFEN.Base.CustomRenderers;
using Xamarin.Forms;

namespace BRINOFEN.Base.Behaviours
{
    public class TextEditorBehaviour : Behavior<EditorNoUnderline>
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
                                    , typeof(string)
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
        /// When not set, MaxLength defaults to 15000 characters.
        /// </summary>
        public static readonly BindableProperty MaxLengthProperty =
            BindableProperty.Create(nameof(MaxLength)
                                    , typeof(int)
                                    , typeof(EditorNoUnderline), 15000);

        public int MaxLength
        {
            get
            {
                return (int) GetValue(MaxLengthProperty);
            }
            set
            {
                SetValue(MaxLengthProperty, value);
            }
        }

        protected override void OnAttachedTo(EditorNoUnderline bindable)
        {
            base.OnAttachedTo(bindable);

            bindable.TextChanged += OnTextChanged;
        }

        protected override void OnDetachingFrom(EditorNoUnderline bindable)
        {
            base.OnDetachingFrom(bindable);

            bindable.TextChanged -= OnTextChanged;
        }

        void OnTextChanged(object sender, TextChangedEventArgs args)
        {
            var editor = (EditorNoUnderline) sender;

            // Null text skips the length check, and the check runs only when the old and new text
            // actually differ.
            if (editor.Text != null && !string.Equals(args.OldTextValue, args.NewTextValue))
            {
                if (editor.Text.Length > MaxLength)
                {
                    // Unhooking before the old text is restored stops that assignment from raising
                    // TextChanged into this handler; the handler is hooked back straight after.
                    // Example: with MaxLength 5, typing over "abcde" to get "abcdef" gives length
                    // 6, which is over 5, so the editor goes back to "abcde".
                    editor.TextChanged -= OnTextChanged;
                    editor.Text = args.OldTextValue;
                    editor.TextChanged += OnTextChanged;
                    // The rejected text never reaches Command, which keeps the text the editor
                    // went back to.
                    return;
                }
            }

            if (Command == null)
            {
                return;
            }

            // Command receives the new text as its parameter; CommandParameter is never passed.
            if (!string.Equals(args.OldTextValue, args.NewTextValue))
            {
                Command.Execute(args.NewTextValue);
            }
        }
    }
}
