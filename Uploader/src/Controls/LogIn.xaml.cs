/*
 * Signs in with the typed user ID and API key, stores the returned user, opens the main window for
 * it and closes the window hosting this control. A null user keeps the form open with a message.
 */
using System.Windows;
using System.Windows.Controls;
using Uploader.Services;

namespace Uploader.Controls
{
    /// <summary>
    /// Interaction logic for LogIn.xaml
    /// </summary>
    public partial class LogIn : UserControl
    {
        public LogIn()
        {
            InitializeComponent();
        }

        private void btnLogIn_Click(object sender, RoutedEventArgs e)
        {
            var user = Authorization.LogIn(tbUserName.Text, tbApiKey.Text);
            if (user == null)
            {
                MessageBox.Show("Log in failed. Check your user ID and API key.", "Uploader");
                return;
            }

            Authorization.SetUser(user);
            new MainWindow(user);
            Window.GetWindow(this).Close();
        }
    }
}
