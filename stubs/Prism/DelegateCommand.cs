using System;
using System.Windows.Input;

namespace Prism.Commands
{
    /// <summary>
    /// Stand-in for Prism's DelegateCommand (Prism is not served here): only the members the shell
    /// calls. Execute runs the action; the command can always execute.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;

        public DelegateCommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) { return true; }

        public void Execute(object parameter) { _execute(); }
    }

    /// <summary>Stand-in for Prism's DelegateCommand&lt;T&gt;: Execute hands the parameter on.</summary>
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public DelegateCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) { return true; }

        public void Execute(object parameter) { _execute((T)parameter); }
    }
}
