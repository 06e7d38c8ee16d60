/*
 * A control whose button opens a fixed web page through Process.Start; it holds no state and needs
 * no setup beyond InitializeComponent.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace MeltaVex
{
    /// <summary>
    /// Interaction logic for ViewMoreOnlineControl.xaml
    /// </summary>
    public partial class ViewMoreOnlineControl : UserControl
    {
        public ViewMoreOnlineControl()
        {
            InitializeComponent();
        }

        private void ViewMoreOnlineButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.vendor.example/blog/");
        }
    }
}
