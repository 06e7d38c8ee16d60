using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace MeltaVex.Windows
{
    /// <summary>
    /// Interaction logic for InstallPrinterDriverWindow.xaml: asks whether to install the virtual
    /// printer driver, and with which printer names.
    /// </summary>
    public partial class InstallPrinterDriverWindow : Window
    {
        /// <summary>
        /// The printer names to install, filled when Install is pressed: one per line of the text
        /// box, trimmed, blank lines dropped. It is a plain list rather than a view of the text
        /// box because the install task reads it from a worker thread.
        /// </summary>
        public List<string> Printers { get; } = new List<string>();

        public InstallPrinterDriverWindow()
        {
            InitializeComponent();
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            Printers.Clear();
            Printers.AddRange(PrintersTextBox.Text
                .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0));
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Skip and the title-bar button both answer false.
        /// </summary>
        private void SkipButton_Click(object sender, RoutedEventArgs e)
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
