using System.Windows;
using System.Windows.Input;

namespace MeltaVex.Windows
{
    /// <summary>
    /// Interaction logic for CustomMessageBox.xaml: a message with one or two answer buttons.
    /// </summary>
    public partial class CustomMessageBox : Window
    {
        /// <summary>
        /// The owner is set before the window is shown, so CenterOwner places it over the main
        /// window.
        /// </summary>
        public CustomMessageBox(MainWindow main)
        {
            Owner = main;
            InitializeComponent();
        }

        /// <summary>
        /// Fills in the texts. The left button answers true, the right one false; when
        /// rightButtonText is null there is no right button.
        /// </summary>
        public void SetMessage(string message, string title, string leftButtonText, string rightButtonText)
        {
            Title = title;
            TitleTextBlock.Text = title;
            MessageTextBlock.Text = message;
            LeftButton.Content = leftButtonText;
            if (rightButtonText == null)
            {
                RightButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                RightButton.Content = rightButtonText;
                RightButton.Visibility = Visibility.Visible;
            }
        }

        private void LeftButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void RightButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Closing with the title-bar button counts the same as the right button.
        /// </summary>
        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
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
