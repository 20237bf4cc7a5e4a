/*
 * Wraps the native window handle of the HwndSource that hosts a WPF visual in a minimal
 * IWin32Window, so that Windows Forms dialogs can take a WPF window as their owner.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Forms;
using System.Windows.Media;
using IWin32Window = System.Windows.Forms.IWin32Window;

namespace FenbeLio.Windows
{
	public static class MyWpfExtensions
	{
		public static IWin32Window GetIWin32Window(this Visual visual)
		{
			var source = PresentationSource.FromVisual(visual) as HwndSource;
			return new OldWindow(source.Handle);
		}

		private sealed class OldWindow : IWin32Window
		{
			private readonly IntPtr _handle;
			public OldWindow(IntPtr handle)
			{
				_handle = handle;
			}

			#region IWin32Window Members
			IntPtr IWin32Window.Handle
			{
				get { return _handle; }
			}
			#endregion
		}
	}
}
