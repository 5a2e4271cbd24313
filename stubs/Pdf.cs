// Stand-in for the Windows Runtime's Windows.Data.Pdf, over Debian's poppler-utils: pdfinfo reads the
// document and its pages' sizes, pdftoppm renders a page as a PNG image.
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf
{
	public sealed class PdfDocument
	{
		readonly string path;

		PdfDocument (string path, uint pageCount) { this.path = path; PageCount = pageCount; }

		// pdfinfo fails on a PDF that it can't open, such as a password-locked one.
		public static IAsyncOperation<PdfDocument> LoadFromFileAsync (StorageFile file)
		{
			return Async.Run (() => new PdfDocument (file.Path, uint.Parse (
				PdfPage.Field (PdfPage.Info (file.Path, ""), @"^Pages:\s+(\d+)").Groups[1].Value, CultureInfo.InvariantCulture)));
		}

		public uint PageCount { get; private set; }

		public PdfPage GetPage (uint pageIndex)
		{
			return new PdfPage (path, pageIndex + 1);
		}
	}

	public sealed class PdfPage : IDisposable
	{
		readonly string path;
		readonly uint number;

		internal PdfPage (string path, uint number)
		{
			this.path = path; this.number = number;
			string info = Info (path, "-f " + number + " -l " + number + " ");
			// Points, 72 to the inch, as the page stands before its rotation.
			var size = Field (info, @"^Page\s+\d+ size:\s+([\d.]+) x ([\d.]+)");
			double w = Points (size.Groups[1].Value), h = Points (size.Groups[2].Value);
			string rotation = Field (info, @"^Page\s+\d+ rot:\s+(\d+)").Groups[1].Value;
			Size = rotation == "90" || rotation == "270" ? new Size (h, w) : new Size (w, h);
		}

		// In device-independent pixels, 96 to the inch, as the page is shown.
		public Size Size { get; private set; }

		public IAsyncAction RenderToStreamAsync (IRandomAccessStream outputStream, PdfPageRenderOptions options)
		{
			return Async.Run (() => {
				byte[] png = Tool.Run ("pdftoppm", "-png -singlefile -f " + number + " -l " + number
					+ " -scale-to-x " + options.DestinationWidth + " -scale-to-y " + options.DestinationHeight + " " + Tool.Quote (path));
				((InMemoryRandomAccessStream)outputStream).Stream.Write (png, 0, png.Length);
			});
		}

		public void Dispose () { }

		static double Points (string value)
		{
			return double.Parse (value, CultureInfo.InvariantCulture) * 96 / 72;
		}

		internal static string Info (string path, string options)
		{
			return Encoding.UTF8.GetString (Tool.Run ("pdfinfo", options + Tool.Quote (path)));
		}

		// A line of pdfinfo's answer; none is a failure.
		internal static Match Field (string info, string pattern)
		{
			var match = Regex.Match (info, pattern, RegexOptions.Multiline);
			if (!match.Success)
				throw new FormatException ("pdfinfo: no " + pattern);
			return match;
		}
	}

	public sealed class PdfPageRenderOptions
	{
		public uint DestinationWidth { get; set; }
		public uint DestinationHeight { get; set; }
	}
}
