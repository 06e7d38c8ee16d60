using System.Windows.Controls;

namespace MeltaVex
{
    /// <summary>
    /// A spinning indicator shown while the items load.
    /// </summary>
    public partial class CircularProgressBar : UserControl
    {
        public CircularProgressBar()
        {
            InitializeComponent();
        }
    }
}
