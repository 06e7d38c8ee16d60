using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using MeltaVex.Helpers;

namespace MeltaVex.Windows
{
    /// <summary>
    /// Interaction logic for UpdateRequiredWindow.xaml: shown, while the main window is hidden,
    /// when the service offers a newer installer. It has no owner, so it centres on the screen.
    /// </summary>
    public partial class UpdateRequiredWindow : Window
    {
        private MainWindow Main { get; set; }

        public UpdateRequiredWindow(MainWindow main)
        {
            InitializeComponent();
            Main = main;
        }

        /// <summary>
        /// Downloads the new installer next to the running one, renames the running one to
        /// ".bak" (the next start deletes it), puts the new one in its place and restarts. On
        /// any failure the error is logged and shown, and the start continues with this version.
        /// </summary>
        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            string exe = Assembly.GetEntryAssembly().Location;
            string newExe = exe + ".new";
            string bakExe = exe + ".bak";
            try
            {
                Main.ServiceHelper.DownloadInstaller(newExe);
                if (File.Exists(bakExe))
                {
                    File.Delete(bakExe);
                }
                File.Move(exe, bakExe);
                File.Move(newExe, exe);
                Main.RestartApp();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex, Main);
                Main.ErrorWindow.ShowError(ex.Message);
                Close();
            }
        }

        /// <summary>
        /// Continue and the title-bar button close the window; Window_Closed shows the main
        /// window again.
        /// </summary>
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Every way of closing, Alt+F4 included, brings the hidden main window back.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Main.Show();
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
