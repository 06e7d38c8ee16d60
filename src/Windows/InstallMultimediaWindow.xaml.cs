using System.Windows;
using System.Windows.Input;

namespace MeltaVex.Windows
{
    /// <summary>
    /// Interaction logic for InstallMultimediaWindow.xaml: asks whether to register the
    /// multimedia components.
    /// </summary>
    public partial class InstallMultimediaWindow : Window
    {
        public InstallMultimediaWindow()
        {
            InitializeComponent();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// No and the title-bar button both answer false.
        /// </summary>
        private void NoButton_Click(object sender, RoutedEventArgs e)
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
