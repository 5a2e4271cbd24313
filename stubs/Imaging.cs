// Stand-in for the Windows Runtime's Windows.Graphics.Imaging, over System.Drawing (Mono's, drawn by
// Debian's libgdiplus): decoding an image file's frames into bitmaps.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
	public enum BitmapPixelFormat { Bgra8 }

	public enum BitmapAlphaMode { Premultiplied }

	public enum BitmapInterpolationMode { Fant }

	public enum ExifOrientationMode { IgnoreExifOrientation, RespectExifOrientation }

	public enum ColorManagementMode { DoNotColorManage }

	public sealed class BitmapTransform
	{
		// 0 keeps the frame's own size.
		public uint ScaledWidth { get; set; }
		public uint ScaledHeight { get; set; }
		// Scaling always uses GDI+'s high-quality bicubic filter.
		public BitmapInterpolationMode InterpolationMode { get; set; }
	}

	public sealed class BitmapDecoder
	{
		readonly Image image;
		readonly FrameDimension frames;

		BitmapDecoder (Image image)
		{
			this.image = image;
			frames = new FrameDimension (image.FrameDimensionsList[0]);
		}

		// GDI+ throws on bytes that are no image. A stream in memory is read from its start.
		public static IAsyncOperation<BitmapDecoder> CreateAsync (IRandomAccessStream stream)
		{
			return Async.Run (() => {
				var file = stream as FileRandomAccessStream;
				if (file != null)
					return new BitmapDecoder (Image.FromFile (file.Path));
				var data = ((InMemoryRandomAccessStream)stream).Stream;
				data.Position = 0;
				return new BitmapDecoder (Image.FromStream (data));
			});
		}

		// A TIFF's pages or a GIF's frames; 1 for other images.
		public uint FrameCount { get { return (uint)image.GetFrameCount (frames); } }

		public IAsyncOperation<BitmapFrame> GetFrameAsync (uint frameIndex)
		{
			return Async.Run (() => new BitmapFrame (image, frames, (int)frameIndex));
		}

		public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync (BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode)
		{
			return new BitmapFrame (image, frames, 0).GetSoftwareBitmapAsync (pixelFormat, alphaMode,
				new BitmapTransform (), ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
		}
	}

	public sealed class BitmapFrame
	{
		const int OrientationTag = 0x0112;
		// EXIF orientation 1..8 as the turn that shows the picture upright.
		static readonly RotateFlipType[] Upright = {
			RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipX,
			RotateFlipType.Rotate180FlipNone, RotateFlipType.Rotate180FlipX, RotateFlipType.Rotate90FlipX,
			RotateFlipType.Rotate90FlipNone, RotateFlipType.Rotate270FlipX, RotateFlipType.Rotate270FlipNone,
		};
		readonly Image image;
		readonly FrameDimension frames;
		readonly int index;

		internal BitmapFrame (Image image, FrameDimension frames, int index)
		{
			this.image = image; this.frames = frames; this.index = index;
			image.SelectActiveFrame (frames, index);
			PixelWidth = (uint)image.Width;
			PixelHeight = (uint)image.Height;
		}

		// The stored size, before any EXIF orientation.
		public uint PixelWidth { get; private set; }
		public uint PixelHeight { get; private set; }

		// Scales the frame to the transform's size, then turns it upright when asked.
		public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync (BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode,
			BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode)
		{
			return Async.Run (() => {
				image.SelectActiveFrame (frames, index);
				int w = transform.ScaledWidth > 0 ? (int)transform.ScaledWidth : image.Width;
				int h = transform.ScaledHeight > 0 ? (int)transform.ScaledHeight : image.Height;
				// Straight alpha: libgdiplus can't turn a premultiplied bitmap, and no caller reads its pixels.
				var bitmap = new Bitmap (w, h, PixelFormat.Format32bppArgb);
				using (var g = System.Drawing.Graphics.FromImage (bitmap)) {
					g.InterpolationMode = InterpolationMode.HighQualityBicubic;
					g.DrawImage (image, 0, 0, w, h);
				}
				if (exifOrientationMode == ExifOrientationMode.RespectExifOrientation && Array.IndexOf (image.PropertyIdList, OrientationTag) >= 0) {
					int orientation = image.GetPropertyItem (OrientationTag).Value[0];
					if (orientation < Upright.Length)
						bitmap.RotateFlip (Upright[orientation]);
				}
				return new SoftwareBitmap (bitmap);
			});
		}
	}

	public sealed class SoftwareBitmap : IDisposable
	{
		internal readonly Bitmap Bitmap;

		internal SoftwareBitmap (Bitmap bitmap) { Bitmap = bitmap; }

		public int PixelWidth { get { return Bitmap.Width; } }
		public int PixelHeight { get { return Bitmap.Height; } }

		public void Dispose () { Bitmap.Dispose (); }
	}
}
