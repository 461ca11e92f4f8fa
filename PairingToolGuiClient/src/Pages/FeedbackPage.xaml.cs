/*
 * Lets the user write a feedback description and an optional email, then sends them in the
 * background. The page is its own binding source, so Description and Email are filled from the
 * XAML through property-change notifications. A Send click checks connectivity and then runs
 * SendFeedBack on a thread-pool thread. That method validates the description, shows a loading
 * state, blocks until the send task finishes, navigates back and finally restores the button.
 * Every control access from that thread goes through Dispatcher.Invoke.
 */
using Service.Utilities;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PairingToolGuiClient.Pages
{
	/// <summary>
	/// Interaction logic for FeedbackPage.xaml
	/// </summary>
	public partial class FeedbackPage : Page,INotifyPropertyChanged
    {
        private string _description = null;
        private string _email = null;

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged,
        /// so bound controls always refresh.
        /// </summary>
        public string Description { get => _description; set { _description = value; OnPropertyChanged("Description"); } }
        public string Email { get => _email; set { _email = value; OnPropertyChanged("Email"); } }

        public bool IsBug = false;
        public bool IsSuggestion = false;
        public bool NeedLog = false;
        public event PropertyChangedEventHandler PropertyChanged;

        // Generate the notify function
        private void OnPropertyChanged(string name)
        {
            // Also takes care additional action if null
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public FeedbackPage()
		{
            DataContext = this; // so the view model can access all properties
            InitializeComponent();
		}

        private void SendBtnClick(object sender, RoutedEventArgs e)
        {
            if (Utils.IsConnectedToInternet())
            {
                // Runs on a thread-pool thread so the blocking Wait inside SendFeedBack does not
                // freeze the UI. The returned task is not awaited; exceptions are caught inside
                // SendFeedBack.
                Task.Run(() => SendFeedBack());
            }
            else
                MessageBox.Show("You are not connected to internet!", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Runs off the UI thread, which is why each change to SendButton, the loading image and
        /// the button text is marshalled with Dispatcher.Invoke.
        /// </summary>
        private void SendFeedBack()
        {
            
            try
            {
                // Null, empty or whitespace-only text such as "   " is rejected before any network
                // call is made.
                if (string.IsNullOrWhiteSpace(Description))
                {
                    // The button stays disabled while the error box is open, so repeated clicks
                    // cannot stack further sends meanwhile.
                    this.Dispatcher.Invoke(() => SendButton.IsEnabled = false);
                    MessageBox.Show("Description can't be empty!", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Error);
                    this.Dispatcher.Invoke(() => SendButton.IsEnabled = true);
                    return;
                }
                else
                {
                    //loading feedback-Send btn
                    this.Dispatcher.Invoke(() => SendFeedbackButtonLoadingGif.Visibility = Visibility.Visible);
                    // Disabling the button for the whole send stops a second click from starting a
                    // parallel send.
                    this.Dispatcher.Invoke(() => SendButton.IsEnabled = false);
                    this.Dispatcher.Invoke(() => SendFeedbackButtonCustomContent.Text = "Sending");

                    //send feedback
                    PairingToolGuiClient.Utilities.FeedbackSendingManager.SendFeedback(Global.Config.AppID, Email, Description, true, true).Wait();
                }

                // Reached only when the send task completes without throwing; Wait rethrows a
                // failure as an AggregateException, which the catch below handles.
                MainWindow.GoBack();
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Failed to send feedback. Error: " + ex.Message);

                //feedback send failed
                this.Dispatcher.Invoke(() => SendFeedbackButtonLoadingGif.Visibility = Visibility.Hidden);
                // On failure the page stays open and the button returns to its idle state, so the
                // user can retry with the same text.
                this.Dispatcher.Invoke(() => SendButton.IsEnabled = true);
                this.Dispatcher.Invoke(() => SendFeedbackButtonCustomContent.Text = "Send feedback");
                return;
            }

            //feedback send success
            this.Dispatcher.Invoke(() => SendFeedbackButtonLoadingGif.Visibility = Visibility.Hidden);
            this.Dispatcher.Invoke(() => SendButton.IsEnabled = true);
            this.Dispatcher.Invoke(() => SendFeedbackButtonCustomContent.Text = "Send feedback");

            Logger.Log.Error("Feedback sent successfully.");
            MessageBox.Show("Successfully sent feedback!", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CancelBtnClick(object sender, RoutedEventArgs e)
        {
            // Leaves without sending; the entered Description and Email are not cleared here.
            MainWindow.GoBack();
        }
    }
}
