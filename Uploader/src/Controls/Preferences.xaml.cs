/*
 * Preferences panel hosted in a popup. The constructor requests the watch folders asynchronously,
 * then loads the Norbenor and error-reporting check boxes from saved settings. When the folder
 * list arrives, UpdateFolders shares it with the parent window, adds a placeholder entry and binds
 * the drop-down. Save writes the choices back to Settings. Save, Cancel and the close image each
 * raise Closing, if anyone subscribed, through the dispatcher, then close the parent popup.
 */
namespace Uploader.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Input;
    using Uploader.Model;
    using Uploader.Services;
    using Uploader.Properties;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for Preferences.xaml
    /// </summary>
    public partial class Preferences : BaseControl
    {
        public bool IsClosed { get; set; }
        public event EventHandler Closing;
        protected bool SendToWatchFolder { get; set; }
        public IList<WatchFolder> WatchFolders { get; set; }
        public int SelectedWatchFolderID { get; set; }

        public Preferences()
        {
            WatchFolders = new List<WatchFolder>();

            Encoding.GetWatchFoldersAsync(CurrentUser, UpdateFolders);

            InitializeComponent();

            // When the user may not use Norbenor, the saved setting is ignored and the box is
            // forced off and locked, so Save stores false.
            if (!CurrentUser.NorbenorAllowed)
            {
                chkAllowNorbenor.IsChecked = false;
                chkAllowNorbenor.IsEnabled = false;
            }
            else
            {
                chkAllowNorbenor.IsChecked = Settings.Default.AllowNorbenor;
            }

            chkSendErrors.IsChecked = Settings.Default.SendErrors;
            // If the folders have not arrived yet, the list is empty and the box starts disabled;
            // UpdateFolders repeats these two lines once the list arrives.
            chkWatchfolder.IsEnabled = WatchFolders.Count > 1;
            chkWatchfolder.IsChecked = chkWatchfolder.IsEnabled && SelectedWatchFolderID > 0;
        }

        private void UpdateFolders(IList<WatchFolder> folders)
        {
            // A null list is treated as a lost connection: the user is told and the parent window
            // closes.
            if (folders == null)
            {
                MessageBox.Show("No internet connection");
                ParentWindow.Close();
                return;
            }

            WatchFolders = folders;
            ParentWindow.WatchFolders = WatchFolders;
            // With this placeholder at index 0, a count above one means at least one real folder
            // exists.
            WatchFolders.Insert(0, new WatchFolder { Title = "Select:" });
            SelectedWatchFolderID = Settings.Default.SelectedWatchFolderID;

            chkWatchfolder.IsEnabled = WatchFolders.Count > 1;
            chkWatchfolder.IsChecked = chkWatchfolder.IsEnabled && SelectedWatchFolderID > 0;

            ddlFolders.ItemsSource = WatchFolders;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            Settings.Default.AllowNorbenor = chkAllowNorbenor.IsChecked.GetValueOrDefault();
            Settings.Default.SendErrors = chkSendErrors.IsChecked.GetValueOrDefault();
            // An unchecked box stores 0, which also leaves the box unchecked on the next load.
            Settings.Default.SelectedWatchFolderID = chkWatchfolder.IsChecked.GetValueOrDefault() ?
                SelectedWatchFolderID : 0;
            Settings.Default.Save();

            if (Closing != null)
                Dispatcher.Invoke(Closing, this, null);

            // The cast throws if the control is not hosted directly in a Popup.
            var popup = (Popup)Parent;
            popup.IsOpen = false;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (Closing != null)
                Dispatcher.Invoke(Closing, this, null);

            var popup = (Popup)Parent;
            popup.IsOpen = false;
        }

        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Closing != null)
                Dispatcher.Invoke(Closing, this, null);

            var popup = (Popup)Parent;
            popup.IsOpen = false;
        }
    }
}
