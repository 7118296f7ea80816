/*
 * A login window: each activation puts keyboard focus in the embedded LogIn control's user-name
 * box, and closing sets IsClosed so owners can tell the window is gone.
 */
using System;
using System.Windows;

namespace Uploader
{
    /// <summary>
    /// Interaction logic for LogInPopup.xaml
    /// </summary>
    public partial class LogInPopup : Window
    {
        /// <summary>
        /// Set to true only by OnClosed; nothing in this class resets it to false.
        /// </summary>
        public bool IsClosed { get; set; }

        public LogInPopup()
        {
            this.InitializeComponent();
        }

        protected override void OnActivated(EventArgs e)
        {
            this.LogIn.tbUserName.Focus();
            base.OnActivated(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            this.IsClosed = true;
            base.OnClosed(e);
        }
    }
}
