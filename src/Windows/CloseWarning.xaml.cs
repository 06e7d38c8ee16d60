using System;
using System.Windows;
using System.Windows.Input;

namespace MeltaVex.Windows
{
    /// <summary>
    /// Interaction logic for CloseWarning.xaml: asked when the main window closes while items are
    /// still downloading or installing.
    /// </summary>
    public partial class CloseWarning : Window
    {
        private MainWindow Main { get; set; }

        public CloseWarning(MainWindow main)
        {
            InitializeComponent();
            Main = main;
        }

        /// <summary>
        /// Keeps the work running with the main window hidden in the tray.
        /// MinimizeToTray acts only on a minimized window, so the state is set first.
        /// </summary>
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            Main.WindowState = WindowState.Minimized;
            Main.MinimizeToTray();
            Close();
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            Environment.Exit(0);
        }

        /// <summary>
        /// Go back and the title-bar button both return to the main window.
        /// </summary>
        private void GoBackButton_Click(object sender, RoutedEventArgs e)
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
