/*
 * Wraps a message box in an ICommand, so executing it shows the parameter's text, and it is
 * enabled for every parameter.
 */
using System;
using System.Windows.Input;
using System.Windows;

namespace Uploader.Commands
{
    public class ShowMessageCommand : ICommand
    {
        #region ICommand Members

        public void Execute(object parameter)
        {
            MessageBox.Show(parameter.ToString());
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        #endregion
    }
}
