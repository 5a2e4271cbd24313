/*
 * Parses the command line, checks the input file's size and first bytes, then either renders PDF
 * pages or decodes image frames into BGRA bitmaps limited in edge length and pixel count. Each
 * bitmap goes through Windows OCR, and Page appends one JSON page object to a shared
 * StringBuilder. Within a page, the words of each OCR line are grouped into boxes that split at
 * wide horizontal gaps, with coordinates given as fractions of the page size. Problems are raised
 * as Fail, which carries an exit code that Main prints to stderr and returns; any other exception
 * maps to code 2. Stdout is written only once the whole JSON is built and under the size limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

// Small console helper for the desktop app: local OCR on
// Windows 10/11. Receives one PDF or image path and writes JSON with one
// entry per page, number 1 .. (--pages, default 20).
// Exit codes: 0 OK, 2 usage/unreadable file, 3 no OCR language pack
// installed, 5 input or result too large
internal static class KzOcr
{
	const int MaxPages = 20;
	const int MaxEdge = 10000; // longest side of a rendered page in pixels
	const int MaxBoxesPerPage = 2000;
	const int MaxTextPerBox = 1000;
	const int MaxOutputBytes = 5 * 1000 * 1000;
	const long MaxInputBytes = 50L * 1000 * 1000;
	/// <summary>
	/// Images whose frames exceed this are rejected with code 5, while PDF pages are instead
	/// rendered at a smaller scale to fit under it.
	/// </summary>
	const double MaxPixels = 400 * 1000 * 1000; // decoded image, about 1.6 GB RGBA
	const double RenderDpi = 300; // PDF pages are rendered at at most this resolution
	// two-page spreads OCR cleanly without one box running across two columns of text
	const double ColumnGap = 1.5;

	/// <summary>
	/// Main catches it, prints the message and returns Code as the process exit code.
	/// </summary>
	class Fail : Exception
	{
		public readonly int Code;
		public Fail (int code, string message) : base (message) { Code = code; }
	}

	// Polls a WinRT async operation until it is no longer running.
	static T Wait<T> (IAsyncOperation<T> op)
	{
		// Busy-polls every 10 ms so the program stays fully synchronous; an Error or Canceled
		// status throws, and callers turn that into a Fail.
		while (op.Status == AsyncStatus.Started)
			Thread.Sleep (10);
		if (op.Status != AsyncStatus.Completed)
			throw new InvalidOperationException (op.Status.ToString ());
		return op.GetResults ();
	}

	static void Wait (IAsyncAction op)
	{
		while (op.Status == AsyncStatus.Started)
			Thread.Sleep (10);
		if (op.Status != AsyncStatus.Completed)
			throw new InvalidOperationException (op.Status.ToString ());
		op.GetResults ();
	}

	/// <summary>
	/// Tries the requested tags in order, skipping any that cannot be parsed or have no installed
	/// recognizer, then falls back to the user profile languages; null from that fallback becomes
	/// exit code 3.
	/// </summary>
	static OcrEngine PickEngine (List<string> wanted)
	{
		foreach (string tag in wanted) {
			Language language;
			try { language = new Language (tag); } catch (Exception) { continue; }
			if (!OcrEngine.IsLanguageSupported (language))
				continue;
			var engine = OcrEngine.TryCreateFromLanguage (language);
			if (engine != null)
				return engine;
		}
		return OcrEngine.TryCreateFromUserProfileLanguages ();
	}

	static int Main (string[] args)
	{
		string path = null;
		int maxPages = MaxPages;
		List<string> wanted = new List<string> { "de-DE", "en-US" };
		try {
			for (int i = 0; i < args.Length; i++) {
				if (args[i] == "--pages") {
					int n;
					// NumberStyles.None rejects signs and whitespace, so "-1" or " 5" fail;
					// "--pages 50" is accepted but clamped to 20 on the next line.
					if (i + 1 >= args.Length || !int.TryParse (args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out n) || n < 1)
						throw new Fail (2, "--pages needs a number from 1");
					maxPages = Math.Min (n, MaxPages);
					i++;
				} else if (args[i] == "--langs") {
					if (i + 1 >= args.Length)
						throw new Fail (2, "--langs needs a list such as de-DE,en-US");
					var parsed = new List<string> ();
					// A list made only of commas or blanks leaves the default de-DE, en-US order
					// in place.
					foreach (string s in args[i + 1].Split (','))
						if (s.Trim ().Length > 0)
							parsed.Add (s.Trim ());
					if (parsed.Count > 0)
						wanted = parsed;
					i++;
				} else if (path == null && !args[i].StartsWith ("--")) {
					path = args[i];
				} else {
					throw new Fail (2, "unknown argument");
				}
			}
			if (path == null)
				throw new Fail (2, "usage: kzocr <file> [--pages N] [--langs de-DE,en-US]");

			// read the file ourselves first
			byte[] head = new byte[1024];
			int read;
			string full;
			try {
				full = Path.GetFullPath (path);
				var info = new FileInfo (full);
				if (!info.Exists) throw new Fail (2, "file not found");
				if (info.Length > MaxInputBytes) throw new Fail (5, "file too large");
				// Only the first 1024 bytes are read here, for format sniffing.
				using (var fs = File.OpenRead (full))
					read = fs.Read (head, 0, head.Length);
			} catch (Fail) { throw; } catch (Exception) {
				// Resolving, inspecting or opening the path can fail in several ways, and all of
				// them collapse to code 2; Fail from the checks above is rethrown unchanged.
				throw new Fail (2, "file not readable");
			}
			// The marker may appear anywhere in the first 1024 bytes, not only at offset 0;
			// everything else is treated as an image.
			bool isPdf = Encoding.ASCII.GetString (head, 0, read).Contains ("%PDF-");

			var engine = PickEngine (wanted);
			if (engine == null)
				throw new Fail (3, "no OCR language installed");
			int edge = (int)Math.Min (MaxEdge, OcrEngine.MaxImageDimension); // engine-specific ceiling

			StorageFile file;
			try { file = Wait (StorageFile.GetFileFromPathAsync (full)); } catch (Exception) {
				throw new Fail (2, "file not readable");
			}

			var json = new StringBuilder ();
			json.Append ("{\"v\":1,\"engine\":\"windows\",\"lang\":");
			Str (json, engine.RecognizerLanguage.LanguageTag);
			json.Append (",\"pages\":[");
			if (isPdf) {
				PdfDocument doc;
				try { doc = Wait (PdfDocument.LoadFromFileAsync (file)); } catch (Exception) {
					throw new Fail (2, "PDF not readable or locked");
				}
				int pages = (int)Math.Min (doc.PageCount, (uint)maxPages);
				if (pages < 1) throw new Fail (2, "PDF has no pages");
				for (int i = 0; i < pages; i++) {
					SoftwareBitmap bmp;
					try { bmp = RenderPage (doc, (uint)i, edge); } catch (Exception) {
						throw new Fail (2, "PDF page " + (i + 1) + " not readable");
					}
					Page (json, i + 1, bmp, engine);
				}
			} else {
				IRandomAccessStream stream;
				BitmapDecoder decoder;
				try {
					stream = Wait (file.OpenAsync (FileAccessMode.Read));
					decoder = Wait (BitmapDecoder.CreateAsync (stream));
				} catch (Exception) {
					throw new Fail (2, "not a PDF or image");
				}
				// Multi-frame images such as TIFF produce one page per frame, up to maxPages.
				int pages = (int)Math.Min (decoder.FrameCount, (uint)maxPages);
				for (int i = 0; i < pages; i++) {
					SoftwareBitmap bmp;
					try {
						var frame = Wait (decoder.GetFrameAsync ((uint)i));
						// The product is formed in double, so large dimensions cannot overflow
						// uint. For example, 30000 x 20000 = 600 million pixels, which is rejected
						// before any pixels are decoded.
						if ((double)frame.PixelWidth * frame.PixelHeight > MaxPixels)
							throw new Fail (5, "image too large");
						bmp = DecodeFrame (frame, edge);
					} catch (Fail) {
						throw;
					} catch (Exception) {
						throw new Fail (2, "image not readable");
					}
					Page (json, i + 1, bmp, engine);
				}
			}
			json.Append ("]}\n");
			// Str escapes everything outside printable ASCII, so the character count equals the
			// byte count written below.
			if (json.Length > MaxOutputBytes)
				throw new Fail (5, "result too large");

			var bytes = Encoding.ASCII.GetBytes (json.ToString ());
			using (var stdout = Console.OpenStandardOutput ())
				stdout.Write (bytes, 0, bytes.Length);
			return 0;
		} catch (Fail f) {
			Console.Error.WriteLine ("kzocr: " + f.Message);
			return f.Code;
		} catch (Exception e) {
			Console.Error.WriteLine ("kzocr: failed (" + e.GetType ().Name + ")");
			return 2;
		}
	}

	static SoftwareBitmap RenderPage (PdfDocument doc, uint index, int edge)
	{
		using (var page = doc.GetPage (index)) {
			double w = page.Size.Width, h = page.Size.Height;
			if (w <= 0 || h <= 0)
				throw new InvalidOperationException ("empty page");
			// Page size is in 1/96-inch units, so 300 dpi means a factor of 3.125. A Letter page
			// of 816 x 1056 renders at 2550 x 3300, unless edge is smaller than 3300.
			double scale = Math.Min (RenderDpi / 96, edge / Math.Max (w, h));
			// This only ever lowers the scale, setting it so that the rendered area equals
			// MaxPixels.
			if (w * h * scale * scale > MaxPixels)
				scale = Math.Sqrt (MaxPixels / (w * h)); // never render past the pixel ceiling
			var options = new PdfPageRenderOptions {
				DestinationWidth = (uint)Math.Max (1, Math.Round (w * scale)),
				DestinationHeight = (uint)Math.Max (1, Math.Round (h * scale)),
			};
			using (var stream = new InMemoryRandomAccessStream ()) {
				// The page is rendered into an in-memory encoded stream and decoded back to Bgra8,
				// the bitmap form the OCR engine takes; the stream is disposed once the bitmap
				// exists.
				Wait (page.RenderToStreamAsync (stream, options));
				var decoder = Wait (BitmapDecoder.CreateAsync (stream));
				return Wait (decoder.GetSoftwareBitmapAsync (
					BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied));
			}
		}
	}

	static SoftwareBitmap DecodeFrame (BitmapFrame frame, int edge)
	{
		var transform = new BitmapTransform ();
		uint wPx = frame.PixelWidth, hPx = frame.PixelHeight;
		// Example with edge 10000: a 12000 x 6000 frame gives f = 0.8333, which decodes to 10000 x
		// 5000; smaller frames decode at full size.
		if (Math.Max (wPx, hPx) > edge) {
			double f = (double)edge / Math.Max (wPx, hPx);
			transform.ScaledWidth = (uint)Math.Max (1, Math.Floor (wPx * f));
			transform.ScaledHeight = (uint)Math.Max (1, Math.Floor (hPx * f));
			transform.InterpolationMode = BitmapInterpolationMode.Fant;
		}
		// EXIF orientation is applied, so pixel coordinates refer to the visible image.
		return Wait (frame.GetSoftwareBitmapAsync (
			BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
			ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage));
	}

	static void Page (StringBuilder json, int n, SoftwareBitmap bmp, OcrEngine engine)
	{
		// The size is read before the using block disposes the bitmap, and it is later needed to
		// normalize the coordinates.
		double w = bmp.PixelWidth, h = bmp.PixelHeight;
		OcrResult result;
		using (bmp)
			result = Wait (engine.RecognizeAsync (bmp));
		if (n > 1) json.Append (',');
		json.Append ("{\"n\":").Append (n).Append (",\"width\":").Append ((int)w)
			.Append (",\"height\":").Append ((int)h).Append (",\"boxes\":[");
		int emitted = 0;
		foreach (var line in result.Lines) {
			var words = line.Words;
			int start = 0;
			// The index runs up to Count inclusive so that the last run of words is flushed; each
			// cut emits words [start, i) as one box.
			for (int i = 1; i <= words.Count; i++) {
				// WinRT reports these coordinates in 1 unit = 1 pixel; there is no DPI scaling to reverse.
				bool cut = i == words.Count;
				if (!cut) {
					var prev = words[i - 1].BoundingRect;
					var next = words[i].BoundingRect;
					// The gap runs from the previous word's right edge to the next word's left
					// edge; overlapping or touching words give a zero or negative gap and never
					// cut.
					cut = next.X - (prev.X + prev.Width) > ColumnGap * Math.Max (prev.Height, next.Height);
				}
				if (!cut)
					continue;
				// The cap stops this line, and the check after the loop stops the remaining lines.
				if (emitted >= MaxBoxesPerPage)
					break;
				// The box is the union of the word rectangles in the segment.
				double x0 = double.MaxValue, y0 = double.MaxValue, x1 = 0, y1 = 0;
				var text = new StringBuilder ();
				for (int j = start; j < i; j++) {
					var rect = words[j].BoundingRect;
					x0 = Math.Min (x0, rect.X);
					y0 = Math.Min (y0, rect.Y);
					x1 = Math.Max (x1, rect.X + rect.Width);
					y1 = Math.Max (y1, rect.Y + rect.Height);
					if (text.Length > 0) text.Append (' ');
					text.Append (words[j].Text);
				}
				// start moves forward even when the text turns out empty, so an empty segment is
				// dropped rather than merged into the next one.
				start = i;
				string t = text.ToString ().Trim ();
				if (t.Length == 0)
					continue;
				if (t.Length > MaxTextPerBox) t = t.Substring (0, MaxTextPerBox);
				if (emitted > 0) json.Append (',');
				json.Append ("{\"text\":");
				Str (json, t);
				// Coordinates are fractions of the bitmap size: x0 = 250 on a 2500 px wide bitmap
				// gives 0.1.
				json.Append (",\"x\":").Append (Frac (x0 / w)).Append (",\"y\":").Append (Frac (y0 / h))
					.Append (",\"w\":").Append (Frac ((x1 - x0) / w)).Append (",\"h\":").Append (Frac ((y1 - y0) / h))
					.Append ('}');
				emitted++;
			}
			if (emitted >= MaxBoxesPerPage) break;
		}
		json.Append ("]}");
	}

	static string Frac (double v)
	{
		// Clamps to [0, 1], maps NaN to 0, and prints at most 5 decimals: 0.123456789 becomes
		// "0.12346", and 1.0 becomes "1".
		if (double.IsNaN (v) || v < 0) v = 0;
		if (v > 1) v = 1;
		return Math.Round (v, 5).ToString ("0.#####", CultureInfo.InvariantCulture);
	}

	static void Str (StringBuilder json, string s)
	{
		json.Append ('"');
		foreach (char ch in s) {
			if (ch == '"') json.Append ("\\\"");
			else if (ch == '\\') json.Append ("\\\\");
			else if (ch >= ' ' && ch <= '~') json.Append (ch);
			else json.Append ("\\u").Append (((int)ch).ToString ("x4", CultureInfo.InvariantCulture));
		}
		json.Append ('"');
	}
}
