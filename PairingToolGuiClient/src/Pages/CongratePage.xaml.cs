using System.Windows;
using System.Windows.Controls;

namespace PairingToolGuiClient.Pages
{
    /// <summary>
    /// Shown once a phone is paired: its model, and the way back to the main page.
    /// </summary>
    public partial class CongratePage : Page
    {
        public CongratePage()
        {
            InitializeComponent();
            PairedDeviceText.Text = "Your " + Global.Config.PairedDevice?.Model + " is paired and works as your security key.";
        }

        private void DoneBtnClick(object sender, RoutedEventArgs e)
        {
            MainWindow.GoToPage("/Pages/MainPage.xaml");
        }
    }
}
