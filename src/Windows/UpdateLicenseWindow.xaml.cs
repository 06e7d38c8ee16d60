using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace MeltaVex.Windows
{
    /// <summary>
    /// Interaction logic for UpdateLicenseWindow.xaml: shown when the service refused the stored
    /// license. The start goes on only after a new license was accepted here; every other way
    /// out exits the application.
    /// </summary>
    public partial class UpdateLicenseWindow : Window
    {
        private MainWindow Main { get; set; }

        /// <summary>
        /// Set once EvalForm answered true, which it does only after MainWindow.StoreToRegistry
        /// got the service's acceptance.
        /// </summary>
        private bool licenseAccepted;

        public UpdateLicenseWindow(MainWindow main)
        {
            InitializeComponent();
            Main = main;
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            var evalForm = new EvalForm(Main) { Owner = this };
            if (evalForm.ShowDialog() == true)
            {
                licenseAccepted = true;
                Close();
            }
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            Environment.Exit(0);
        }

        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Runs on every close, including Alt+F4: without an accepted license the application
        /// exits.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!licenseAccepted)
            {
                Environment.Exit(0);
            }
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
