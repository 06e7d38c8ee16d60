using System.Windows;
using System.Windows.Input;

namespace MeltaVex.Windows
{
    /// <summary>
    /// Interaction logic for FeedbackWindow.xaml: sends the user's text to the service as a
    /// Feedback event.
    /// </summary>
    public partial class FeedbackWindow : Window
    {
        private MainWindow Main { get; set; }

        public FeedbackWindow(MainWindow main)
        {
            InitializeComponent();
            Main = main;
        }

        /// <summary>
        /// Empty text sends nothing and leaves the window open. Offline there is no
        /// ServiceHelper, so nothing is sent.
        /// </summary>
        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            string text = FeedbackTextBox.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            Main.ServiceHelper?.SendUpdate(text, EventType.Feedback);
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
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
