using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace MeltaVex.Windows
{
    /// <summary>
    /// Interaction logic for ErrorWindow.xaml. MainWindow creates one instance and reuses it, so
    /// closing only hides the window.
    /// </summary>
    public partial class ErrorWindow : Window
    {
        private const string GeneralMessage = "An unexpected error occurred. Please try again.";

        private MainWindow Main { get; set; }

        public ErrorWindow(MainWindow main)
        {
            InitializeComponent();
            Main = main;
        }

        /// <summary>
        /// Shows the message without blocking, or a general message when it is null or empty.
        /// Calls from worker threads are passed on to the window's own thread.
        /// </summary>
        public void ShowError(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ShowError(message));
                return;
            }

            MessageTextBlock.Text = string.IsNullOrEmpty(message) ? GeneralMessage : message;
            // A window can only own others once it has been shown, and IsLoaded is true from
            // then on.
            if (Owner == null && Main != null && Main.IsLoaded)
            {
                Owner = Main;
            }
            Show();
            Activate();
        }

        /// <summary>
        /// The window is kept for the next error: closing is cancelled and it hides instead.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only presses in the 35-pixel title bar row start a drag.
            if (e.ChangedButton == MouseButton.Left && e.GetPosition(this).Y <= 35)
            {
                DragMove();
            }
        }
    }
}
