/*
 * WPF makes a Popup's window topmost, so once it opens, SetWindowPos moves that native window into
 * the non-topmost band without moving, resizing or activating it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace MeltaVex.Helpers
{
    /// <summary>
    /// A Popup that stays above its own window only, not above other applications' windows.
    /// </summary>
    public class NonTopmostPopup : Popup
    {
        static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        protected override void OnOpened(EventArgs e)
        {
            // The base call runs first, so the popup's window exists when its handle is looked up.
            base.OnOpened(e);
            HwndSource source = PresentationSource.FromVisual(Child) as HwndSource;
            if (source != null)
            {
                // The zero position and size are ignored because of SWP_NOSIZE and SWP_NOMOVE, and
                // SWP_NOACTIVATE keeps the popup from taking activation.
                SetWindowPos(source.Handle, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
            }
        }
    }
}
