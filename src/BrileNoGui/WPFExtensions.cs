/*
 * Lets WinForms dialogs such as the folder picker be owned by a WPF window by wrapping that
 * window's native handle in an IWin32Window.
 */
using System.Windows;
using System.Windows.Interop;

namespace BrileNoGui
{
    public static class WPFExtensions
    {
        #region WPF dialogs don't have an 'owner'

        public static System.Windows.Forms.IWin32Window GetIWin32Window(this System.Windows.Media.Visual visual)
        {
            // The visual must be hosted in a shown window, because its HwndSource supplies the
            // handle.
            var source = PresentationSource.FromVisual(visual) as HwndSource;
            return new OldWindow(source.Handle);
        }

        private class OldWindow : System.Windows.Forms.IWin32Window
        {
            private readonly System.IntPtr _handle;
            public OldWindow(System.IntPtr handle)
            {
                _handle = handle;
            }

            #region IWin32Window Members
            /// <summary>
            /// Implemented explicitly, so the handle is reachable only through IWin32Window.
            /// </summary>
            System.IntPtr System.Windows.Forms.IWin32Window.Handle
            {
                get { return _handle; }
            }
            #endregion
        }
        #endregion
    }
}
