/*
 * Converts a GDI+ bitmap to a WPF BitmapSource through a temporary GDI bitmap handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace Shared
{
	public static class Imaging
	{
		[DllImport("gdi32.dll")]
		private static extern bool DeleteObject(IntPtr hObject);

		public static BitmapSource CreateBitmapSourceFromBitmap(System.Drawing.Bitmap bitmap)
		{
			if (bitmap == null)
				throw new ArgumentNullException("bitmap");

			var hBitmap = bitmap.GetHbitmap();
			try
			{
				return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
					hBitmap,
					IntPtr.Zero,
					System.Windows.Int32Rect.Empty,
					BitmapSizeOptions.FromEmptyOptions());
					
			}
			finally
			{
				// The handle from GetHbitmap is a GDI object the garbage collector does not free,
				// so it is deleted even when conversion throws.
				DeleteObject(hBitmap);
			}
		}
	}
}
