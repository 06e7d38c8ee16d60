using System.Windows;

namespace MeltaVex
{
    /// <summary>
    /// Takes the whole width a WrapPanel offers, so it never shares a line and the next child
    /// starts on a new line.
    /// </summary>
    public class NewLine : FrameworkElement
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width, 0);
        }
    }
}
