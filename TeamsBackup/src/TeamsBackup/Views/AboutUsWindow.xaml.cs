/*
 * Shows an about dialog whose title, heading and website text all come from the tool object
 * returned by ApplicationConfig.GetObject.GetToolObject(). Its three clickable text rows each open
 * a link through the Windows shell, and OK closes the window. Each click handler asks the tool
 * object for its link at click time rather than caching it, and turns any exception into an error
 * box so that nothing escapes the UI event.
 */
using ApplicationConfig;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;

namespace TeamsBackup.Views
{
    /// <summary>
    /// Interaction logic for AboutUsWindow.xaml
    /// </summary>
    public partial class AboutUsWindow : Window
    {
        public AboutUsWindow()
        {
            InitializeComponent();
            // The window title and the large heading both show the tool name, and the website row
            // shows the product page address as its text.
            this.Title = ApplicationConfig.GetObject.GetToolObject().GetToolName();
            txtWebsite.Text = ApplicationConfig.GetObject.GetToolObject().GetProductPageLink();
            ToolName.Text = ApplicationConfig.GetObject.GetToolObject().GetToolName();
        }

        private void WebsiteLink_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // UseShellExecute passes the link to the shell, which opens it with whatever
                // handler is registered, such as a browser for web addresses.
                Process.Start(new ProcessStartInfo
                {
                    FileName = ApplicationConfig.GetObject.GetToolObject().GetProductPageLink(),
                    UseShellExecute = true
                });
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Unable to open link: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SalesMail_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The sales row opens the link from GetSalesPageLink. On failure the message names
                // the mail client, as the support row's message does.
                Process.Start(new ProcessStartInfo
                {
                    FileName = ApplicationConfig.GetObject.GetToolObject().GetSalesPageLink(),
                    UseShellExecute = true
                });
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Unable to open mail client: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SupportMail_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = ApplicationConfig.GetObject.GetToolObject().GetSupportLink(),
                    UseShellExecute = true
                });
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Unable to open mail client: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Closing is the only action; the dialog sets no result.
            this.Close();
        }
    }
}
