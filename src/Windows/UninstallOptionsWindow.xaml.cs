using System.Windows;
using System.Windows.Input;

namespace MeltaVex.Windows
{
    /// <summary>
    /// Interaction logic for UninstallOptionsWindow.xaml. The caller reads cbDeleteFiles,
    /// cbUnregisterMM and cbUninstallPrinter after ShowDialog; none of them is three-state, so
    /// IsChecked is never null.
    /// </summary>
    public partial class UninstallOptionsWindow : Window
    {
        /// <summary>
        /// The multimedia and printer options belong to the main package only, so they are
        /// hidden for every other product.
        /// </summary>
        public UninstallOptionsWindow(string productName, bool isMain)
        {
            InitializeComponent();
            ProductNameTextBlock.Text = productName;
            if (!isMain)
            {
                cbUnregisterMM.Visibility = Visibility.Collapsed;
                cbUninstallPrinter.Visibility = Visibility.Collapsed;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Cancel and the title-bar button both answer false.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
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
