using System;
using System.Diagnostics;
using System.Windows;
using Uploader.Services;

namespace Uploader
{
    /// <summary>
    /// Checks for updates and the transfer host name, then opens the main window for the stored
    /// user or asks the user to log in.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            try
            {
                Update.GetUpdatesAndNorbenorHostNameInfo(url =>
                {
                    if (MessageBox.Show("A newer version of the Uploader is available. Download it now?", "Uploader",
                        MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        Process.Start(url);
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Uploader");
                Shutdown();
                return;
            }

            var user = Authorization.GetUser();
            if (user != null)
                new MainWindow(user);
            else
                new LogInPopup().Show();
        }
    }
}
