using System.Drawing;

namespace BrateVan.CWrappers {
	/// <summary>
	/// Creates a bitmap from given handle pointer.
	/// Ensures that the handle pointer is being freed and that the proper dispose of the bitmap happens
	/// </summary>
	public class BitmapWithHandle {

		/// <summary>
		/// Shared live-instance counter, changed only through Interlocked.
		/// </summary>
		public static int instances = 0;

		public System.IntPtr hBmp;
		public System.Drawing.Bitmap bitmap;

		/// <summary>
		/// Keeps the handle so that Dispose can release it through KlingonWrapper.FreeHBmp.
		/// </summary>
		public BitmapWithHandle(System.IntPtr hBmp) {
			this.bitmap = Image.FromHbitmap(hBmp);
			this.hBmp = hBmp;
			System.Threading.Interlocked.Increment(ref BitmapWithHandle.instances);
			System.Console.WriteLine("bmps: " + BitmapWithHandle.instances);
		}

		public BitmapWithHandle(System.Drawing.Bitmap bitmap) {
			System.Threading.Interlocked.Increment(ref BitmapWithHandle.instances);
			this.bitmap = bitmap;
			// With a zero handle, Dispose skips FreeHBmp and only disposes the bitmap.
			this.hBmp = System.IntPtr.Zero;
		}

		public void Dispose() {
			lock(this) {
				if(this.hBmp != System.IntPtr.Zero)
					KlingonWrapper.FreeHBmp(this.hBmp);
				if(this.bitmap != null) {
					this.bitmap.Dispose();
					this.bitmap = null;
				}
				this.hBmp = System.IntPtr.Zero;
				System.Threading.Interlocked.Decrement(ref BrateVan.CWrappers.BitmapWithHandle.instances);
			}
		}
	}
}
