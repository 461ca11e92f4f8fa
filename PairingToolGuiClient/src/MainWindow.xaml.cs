using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Logger;

namespace PairingToolGuiClient
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently created window; it stays null
        /// until one exists.
        /// </summary>
        private static MainWindow s_instance = null;
        public static EventHandler PageChangedEventHandler;

        public MainWindow()
        {
            InitializeComponent();
            s_instance = this;
        }
        public static MainWindow Instance
        {
            get
            {
                return s_instance;
            }
        }
        /// <summary>
        /// Does nothing before a window exists; Invoke blocks the caller until the navigation has
        /// been started on the UI thread.
        /// </summary>
        public static void GoToPage(string pageAddress)
        {
            if(s_instance == null)
            {
                return;
            }
            s_instance.Dispatcher.Invoke(() =>
            {
                Uri uri = new Uri(pageAddress, UriKind.Relative);
                s_instance.MainFrame.Navigate(uri);
            });
        }

        private void WindowClosed(object sender, EventArgs e)
        {
           
        }

        /// <summary>
        /// Like GoToPage, a no-op without a window, and it also does nothing when the frame has no
        /// back entry.
        /// </summary>
        public static void GoBack()
        {
            if (s_instance == null)
            {
                return;
            }
            s_instance.Dispatcher.Invoke(() =>
            {
                if (s_instance.MainFrame.CanGoBack)
                {
                    s_instance.MainFrame.GoBack();
                }
            });
        }

        /// <summary>
        /// Removes every back entry so GoBack and Escape cannot return to earlier pages; unlike the
        /// other helpers it needs a window to exist.
        /// </summary>
        public static void ClearBackHistory()
        {

            s_instance.Dispatcher.Invoke(() =>
            {
                while (s_instance.MainFrame.CanGoBack)
                {
                    s_instance.MainFrame.RemoveBackEntry();
                }
            });
        }
        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if ((e.Key == Key.I) && (Keyboard.Modifiers == (ModifierKeys.Control)))
                {
                    Log.Info("Ctrl+I pressed, openning settings page.");
                    Uri uri = new Uri("/Pages/SettingsPage.xaml", UriKind.Relative);
                    MainFrame.Navigate(uri);
                }
                else if (e.Key == Key.Escape)
                {
                    Log.Info("Escape key in pressed, Go back.");
                    GoBack();
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error while handing keydown event: {ex}");
            }
        }
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
