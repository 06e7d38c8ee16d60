/*
 * Asks a yes/no question in a dialog owned by the main window and reports the answer through
 * DialogResult.
 */
using System.Windows;

namespace MeltaVex
{
    /// <summary>
    /// Interaction logic for EvalUncheckedWindow.xaml
    /// </summary>
    public partial class EvalUncheckedWindow : Window
    {
        public EvalUncheckedWindow(MainWindow main)
        {
            Owner = main;
            InitializeComponent();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Closing with the custom close button counts as No, so the caller gets false rather than
        /// an unset result.
        /// </summary>
        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
