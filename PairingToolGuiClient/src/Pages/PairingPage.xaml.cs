using FontAwesome.WPF;
using Logger;
using PairingToolGuiClient.Properties;
using PairingToolGuiClient.Utilities;
using QRCoder;
using ServerApi;
using Service.Utilities;
using ServiceManagerGRPC;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;

namespace PairingToolGuiClient.Pages
{
    /// <summary>
    /// Interaction logic for PairingPage.xaml
    /// </summary>
    public partial class PairingPage : Page
    {
        private ServerApi.Device? lastDevice = null;
        /// <summary>
        /// Two minutes: 2 * 60 * 1000 = 120000 ms, after which the QR code is replaced by the
        /// reload image.
        /// </summary>
        private const ulong RELOAD_QR_TIMEOUT_MS = 2 * 60 * 1000;
        private bool _isFound = false;
        private Timer _timer;
        int _checkForDeviceStatusAttempts = 0;
        Api api;
        bool _timerTimedOut = false;

        /// <summary>
        /// Construct elements in PairingPage.xaml.cs.
        /// </summary>
        public PairingPage()
        {
            MainWindow.PageChangedEventHandler += OnPageChanged;
            InitializeComponent();

            _timer = new Timer();
            _timer.Elapsed += OnTimerTimeoutEvent;
            _timer.Interval = RELOAD_QR_TIMEOUT_MS;
        }

        /// <summary>
        ///  Stop waiting and show the reload image in PairingPage.xaml.cs.
        /// </summary>
        private void OnTimerTimeoutEvent(Object source, ElapsedEventArgs e)
        {
            _timerTimedOut = true;
            _timer.Stop();
            ShowReloadBtn();
        }

        /// <summary>
        ///  Show the reload image and enable the reload button in PairingPage.xaml.cs.
        /// </summary>
        private void ShowReloadBtn()
        {
                // A null image makes ShowQR show the refresh picture and enable the reload button
                // instead of starting a new wait.
                ShowQR(null);
        }

        /// <summary>
        /// Event handler for changing a page in PairingPage.xaml.cs.
        /// </summary>
        private void OnPageChanged(object sender, EventArgs args)
        {
        }

        /// <summary>
        /// Event handler for loading the PairingPage in PairingPage.xaml.cs.
        /// </summary>
        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled until the first QR code or an error is shown, so the user
            // cannot reload or cancel during the first request.
            reloadBtn.IsEnabled = false;
            CancelButtonCustomContent.Text = "Loading";
            CancelButtonLoadingGif.Visibility = Visibility.Visible;
            CancelBtn.IsEnabled = false;
            // Network calls run off the UI thread so the page keeps rendering while they block.
            Task.Run(() =>
            {
                try
                {
                    api = new Api("https://pairing-api.example/v2", Global.Config.Token, false, Service.Utilities.Utils.GetProxy(), null);
                    // The last paired device is kept as the baseline that polling compares
                    // against.
                    lastDevice = api.GetLastPairedDevice();
                    Log.Info($"Last paired device is: {lastDevice}");
                }

                catch (Exception ex)
                {
                    Log.Error("Can't get paired device " + ex.Message);
                    System.Windows.MessageBox.Show("Something went wrong!\nPlease check your connection and try again.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Error);
                    PairingToolGuiClient.Utilities.Utils.UpdateGlobalConfigs();
                    MainWindow.GoToPage("/Pages/MainPage.xaml");
                    return;
                }
                // Reached only when the baseline was read without error; the catch above returns
                // first.
                ReloadQRImage();
            });
        }

        /// <summary>
        /// Execute wait for device paired in PairingPage.xaml.cs.
        /// </summary>
        private void WaitForDeviceToPair()
        {
            Log.Info("Waiting for device to pair...");
            // Background monitoring of the paired device is paused while this loop polls and
            // resumed when it exits by any path.
            Global.StopMonitoringPairedDevice();
            while (true)
            {
                // Stop waiting if device is paired
                if (_isFound || MainWindow.Instance.ToString() != "PairingToolGuiClient.MainWindow: Pages/PairingPage.xaml" || _timerTimedOut)
                {
                    // The timeout flag is cleared here so that a later reload starts a fresh
                    // polling loop instead of leaving at once.
                    _timerTimedOut = false;    
                    break;
                }
                // Check if the device has been paired
                try
                {
                    var device = api.GetLastPairedDevice();
                    if (device != null)
                        if (device?.PairedTime != lastDevice?.PairedTime)
                        {
                            // PairedAt is set from the local clock, not from the server's
                            // PairedTime.
                            PairSuccessed(new ServiceManagerGRPC.Device() { DeviceID = device?.Id, Model = device?.Model, PairedAt = DateTime.Now.ToString(), Name = device?.Name });
                            // The flag is set after PairSuccessed returns, so the loop leaves on
                            // its next pass whether saving succeeded or not.
                            _isFound = true;
                        }
                }
                catch (Exception ex)
                {
                    Log.Error("Error while checking paired device " + ex.Message);
                    _checkForDeviceStatusAttempts++;
                    // Failures are counted across polls, so a fourth failed request ends the wait;
                    // a successful reload resets the count to zero.
                    if (_checkForDeviceStatusAttempts > 3) // maximum of 4 attempts to wait for device to pair
                    {
                        System.Windows.MessageBox.Show("Something went wrong!\nPlease make sure DaldaBex Pairing Tool service is running and try again.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Error);
                        _timer.Stop();
                        PairingToolGuiClient.Utilities.Utils.UpdateGlobalConfigs();
                        MainWindow.GoBack();
                        break;
                    }
                }
            }
            Global.StartMonitoringPairedDevice();
        }

        private void PairSuccessed(ServiceManagerGRPC.Device device)
        {
            // Stopped first so a timeout cannot replace the QR view while the device is being
            // saved.
            _timer.Stop();
            try
            {
                var updateResult = GrpcClients.ServiceManagerGrpcApi.UpdateDeviceInfo(device);
                // The local service reports failure through its result as well as through
                // exceptions; both paths show the same message and go back.
                if (!updateResult.success)
                {
                    System.Windows.MessageBox.Show("Failed to save the new device information!", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Error);
                    MainWindow.GoBack();
                    return;
                }

                // The global config is updated only after the service accepted the device, so it
                // never holds a device the service rejected.
                Global.Config.PairedDevice = new Service.Configuration.Config.Device();
                Global.Config.PairedDevice.DeviceID = device.DeviceID;
                Global.Config.PairedDevice.Name = device.Name;
                Global.Config.PairedDevice.Model = device.Model;
                MainWindow.GoToPage("/Pages/CongratePage.xaml");
            }
            catch (Exception e)
            {
                Log.Error("Failed save the new device information. Error: " + e.Message);
                System.Windows.MessageBox.Show("Failed to save the new device information!", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Error);
                MainWindow.GoBack();
            }
        }

        /// <summary>
        /// Execute show loading in PairingPage.xaml.cs.
        /// </summary>
        private void ShowLoading()
        {
            Dispatcher.Invoke(() =>
            {
                QRCodeGif.Visibility = Visibility.Visible;
                QRCodeImage.Visibility = Visibility.Hidden;
                reloadBtn.IsEnabled = false;
            });
        }

        /// <summary>
        /// Execute render qr in PairingPage.xaml.cs.
        /// </summary>
        /// <returns>The link to be rendered as qr string.</returns>
        private string UpdateQR()
        {
            try
            {
                ShowLoading();
                return api.GetNewQrCode();
            }
            catch
            {
                System.Windows.MessageBox.Show("Something went wrong. Please check your internet connection and try again.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Error);
                PairingToolGuiClient.Utilities.Utils.UpdateGlobalConfigs();
                MainWindow.GoBack();
                return null;
            }
        }

        /// <summary>
        /// Make qr code display in PairingPage.xaml.cs.
        /// </summary>
        /// <param name="qrLink">A qr link will be converted to image.</param>
        /// <returns>A qr image or null if there's something wrong.</returns>
        private BitmapImage MakeQRImage(string qrLink)
        {
            try
            {
                using QRCodeGenerator qrGenerator = new QRCodeGenerator();
                // A null link yields null without an error box, because UpdateQR has already
                // reported the failure.
                if (qrLink == null)
                    return null;
                // ECC level Q lets the code still scan with roughly a quarter of it damaged.
                using QRCodeData qrCodeData = qrGenerator.CreateQrCode(qrLink, QRCodeGenerator.ECCLevel.Q);
                using QRCode qrCode = new QRCode(qrCodeData);
                // Each QR module is drawn as 20 x 20 pixels; a 25-module code gives a 500-pixel
                // bitmap, scaled to 250 by the Image.
                int pixelsPerModule = 20;
                using Bitmap qrCodeImage = qrCode.GetGraphic(pixelsPerModule);

                //Once you have the Bitmap object, you can load it to a BitmapImage
                //using the following block of code. However, the conversion fails
                //if the Bitmap object is still in use by something else. To prevent
                //this, you are converting the Bitmap to MemoryStream and back.
                using (var memory = new MemoryStream())
                {
                    //Save the image to the memory stream.
                    qrCodeImage.Save(memory, ImageFormat.Png);

                    //Set the position to the start.
                    memory.Position = 0;

                    var bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();

                    bitmapImage.StreamSource = memory;
                    // OnLoad reads the whole stream during EndInit, so the image stays valid after
                    // the using block disposes the stream.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;

                    bitmapImage.EndInit();
                    // Freezing lets the image, built on a worker thread, be used by the UI thread.
                    bitmapImage.Freeze();

                    return bitmapImage;
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to make the QR code image. Error: " + e.Message);
                System.Windows.MessageBox.Show("Something went wrong. Please try again.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Error);
                MainWindow.GoBack();
                return null;
            }
        }

        /// <summary>
        /// Make show qr in PairingPage.xaml.cs.
        /// </summary>
        /// <param name="image">Image display to the client.</param>
        private void ShowQR(BitmapImage image)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (image == null)
                    {
                        QRCodeImage.Source = new BitmapImage(new Uri("pack://application:,,/Resources/refresh2.png"));
                        reloadBtn.IsEnabled = true;
                    }
                    else
                    {
                        QRCodeImage.Source = image;
                        reloadBtn.IsEnabled = false;
                        // Each shown QR code starts its own polling task together with the
                        // two-minute timer.
                        Task.Run(new Action(WaitForDeviceToPair));
                        _timer.Start();
                    }
                    QRCodeGif.Visibility = Visibility.Hidden;
                    QRCodeImage.Visibility = Visibility.Visible;
                    CancelButtonLoadingGif.Visibility = Visibility.Hidden;
                    CancelButtonCustomContent.Text = "Cancel";
                    CancelBtn.IsEnabled = true;
                });
            }
            catch (Exception e)
            {
                Log.Error("Failed to show the QR code image. Error: " + e.Message);
                System.Windows.MessageBox.Show("Something went wrong. Please try again.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Error);
                MainWindow.GoBack();
            }
        }

        /// <summary>
        /// Execute reload QR in PairingPage.xaml.cs.
        /// </summary>
        private void ReloadQRImage()
        {
            var qrLink = UpdateQR();
            if (qrLink == null)
                return;
            var QRImage = MakeQRImage(qrLink);
            if (QRImage == null)
                return;
            ShowQR(QRImage);
            // Reset only after a QR code is shown, so failed reloads leave the count unchanged.
            _checkForDeviceStatusAttempts = 0;
        }

        /// <summary>
        /// Executed when clicking reload QR button in PairingPage.xaml.cs.
        /// </summary>
        private void ReloadQrBtnClick(object sender, RoutedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                // The loading picture is shown at once on the UI thread before the blocking
                // request starts.
                QRCodeImage.Source = new BitmapImage(new Uri("pack://application:,,/Resources/indicator.gif"));
                reloadBtn.IsEnabled = false;
            });
            Task.Run(() => {
                ReloadQRImage();
            });
        }

        /// <summary>
        /// Execute cancel in PairingPage.xaml.cs.
        /// </summary>
        private void CancelBtnClick(object sender, RoutedEventArgs e)
        {
            // Stopping the timer prevents a later timeout from touching this page; the polling
            // loop exits itself once the main window shows another page.
            _timer.Stop();
            MainWindow.GoToPage("/Pages/MainPage.xaml");
        }
    }
}
