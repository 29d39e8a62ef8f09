/*
 * Minimal MVVM helpers. ObservableObject raises PropertyChanged for a named property to any
 * subscribers, and DelegateCommand wraps an Action as an ICommand that ignores its parameter and
 * can always run.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace elrirelViewModelHelper
{
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class DelegateCommand : ICommand
    {
        private readonly Action _action;

        public DelegateCommand(Action action)
        {
            _action = action;
        }

        /// <summary>
        /// CanExecute never changes, so subscriptions are discarded and the event never fires.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _action();
        }
    }
}
