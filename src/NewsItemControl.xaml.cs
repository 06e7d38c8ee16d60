using System.Windows.Controls;

namespace MeltaVex
{
    /// <summary>
    /// One news entry in the main window's news column; MainWindow.AddNewsItems fills Title.
    /// </summary>
    public partial class NewsItemControl : UserControl
    {
        public NewsItemControl()
        {
            InitializeComponent();
        }
    }
}
