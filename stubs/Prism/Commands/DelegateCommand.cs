// Stand-in for Prism.Core: DelegateCommand and DelegateCommand<T>, commands built from a
// method (or, as Prism 6 did, from an async handler). The app only builds them from an action, so they can always execute.
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        readonly Action _execute;

        public DelegateCommand(Action executeMethod)
        {
            _execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        }

        /// <summary>Prism 6's command from an async handler: Execute starts the handler.</summary>
        public static DelegateCommand FromAsyncHandler(Func<Task> executeMethod)
        {
            if (executeMethod == null) throw new ArgumentNullException(nameof(executeMethod));
            return new DelegateCommand(async () => await executeMethod());
        }

        // No caller ever changes whether a command can run, so the event is never raised.
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public void Execute()
        {
            _execute();
        }

        public bool CanExecute()
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            Execute();
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute();
        }
    }

    public class DelegateCommand<T> : ICommand
    {
        readonly Action<T> _execute;

        public DelegateCommand(Action<T> executeMethod)
        {
            _execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        }

        // No caller ever changes whether a command can run, so the event is never raised.
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public void Execute(T parameter)
        {
            _execute(parameter);
        }

        public bool CanExecute(T parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            Execute(parameter == null ? default(T) : (T)parameter);
        }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }
    }
}
