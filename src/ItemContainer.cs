using System.Windows.Controls;
using System.Windows.Data;

namespace MeltaVex
{
    /// <summary>
    /// One section of a tab: the filtered view of its items and the heading shown above them.
    /// </summary>
    public class ItemContainer
    {
        public CollectionView CollectionView { get; set; }
        public string Header { get; set; }
        public TextBlock TextBlock { get; set; }
    }
}
