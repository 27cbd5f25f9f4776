/*
 * Command contract. OnCanExecuteChanged has the EventHandler signature, so it can subscribe to
 * other events directly.
 */
using System;

namespace Velvarel.Node.Application
{
    public interface IViewModelCommand
    {
        event EventHandler CanExecuteChanged;
        bool CanExecute(object parameter);
        void Execute(object parameter);
        void OnCanExecuteChanged(object sender, EventArgs e);
    }
}
