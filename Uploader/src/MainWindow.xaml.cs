using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Uploader.Controls;
using Uploader.Model;
using Uploader.Properties;
using Uploader.Services;

namespace Uploader
{
    /// <summary>
    /// Never shown: it holds the signed-in user and the tray icon, whose click opens the upload
    /// panel.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly UploadPanel uploadPanel;

        public EncodingUser CurrentUser { get; set; }
        public IList<WatchFolder> WatchFolders { get; set; }

        public bool NorbenorEnabled
        {
            get { return Settings.Default.AllowNorbenor; }
        }

        /// <summary>
        /// The folder chosen in the preferences, or null.
        /// </summary>
        public WatchFolder WatchFolder
        {
            get { return WatchFolders.FirstOrDefault(x => x.ID == Settings.Default.SelectedWatchFolderID); }
        }

        /// <summary>
        /// Becomes the application's main window, where the controls look for it.
        /// </summary>
        public MainWindow(EncodingUser user)
        {
            Application.Current.MainWindow = this;
            CurrentUser = user;
            WatchFolders = Encoding.GetWatchFolders(user);
            InitializeComponent();
            uploadPanel = new UploadPanel();
            TaskbarIcon.ForceCreate(false);
        }

        private void TaskbarIcon_TrayLeftMouseUp(object sender, RoutedEventArgs e)
        {
            TaskbarIcon.ShowCustomBalloon(uploadPanel, PopupAnimation.Fade, null);
        }

        public void ShowErrorPopup(string text)
        {
            MessageBox.Show(text, "Uploader", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// A popup opened from the tray does not get the keyboard until its window is brought to
        /// the foreground.
        /// </summary>
        public static void ActivatePopup(Popup popup)
        {
            var source = (HwndSource)PresentationSource.FromVisual(popup.Child);
            if (source != null)
                SetForegroundWindow(source.Handle);
        }
    }
}
