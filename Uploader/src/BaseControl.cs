/*
 * Gives user controls shortcuts to the main window, to the popup hosting them, and to the
 * signed-in user held by that window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Uploader.Model;

namespace Uploader.Controls
{
    public class BaseControl : UserControl
    {
        public MainWindow ParentWindow
        {
            // Yields null when the main window is not a MainWindow, and CurrentUser then throws on
            // the null.
            get { return Application.Current.MainWindow as MainWindow; }
        }

        public Popup ParentPopup
        {
            get { return Parent as Popup; }
        }

        public EncodingUser CurrentUser
        {
            get { return ParentWindow.CurrentUser; }
        }
    }
}
