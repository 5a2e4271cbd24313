// Stand-in for the Windows Runtime's Windows.Media.Ocr, over Debian's tesseract-ocr: a language is
// supported when tesseract has its data (named by the culture's three-letter ISO code, de-DE -> deu),
// and a bitmap is read by tesseract as a PNG, its words grouped into lines as tesseract groups them.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr
{
	public sealed class OcrEngine
	{
		static readonly Lazy<string[]> Installed = new Lazy<string[]> (() =>
			Encoding.UTF8.GetString (Tool.Run ("tesseract", "--list-langs")).Split (new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));

		OcrEngine (Language language) { RecognizerLanguage = language; }

		// tesseract refuses an image with a side longer than this.
		public static uint MaxImageDimension { get { return (uint)short.MaxValue; } }

		public Language RecognizerLanguage { get; private set; }

		static string Data (Language language)
		{
			return CultureInfo.GetCultureInfo (language.LanguageTag).ThreeLetterISOLanguageName;
		}

		public static bool IsLanguageSupported (Language language)
		{
			return Array.IndexOf (Installed.Value, Data (language)) >= 0;
		}

		public static OcrEngine TryCreateFromLanguage (Language language)
		{
			return IsLanguageSupported (language) ? new OcrEngine (language) : null;
		}

		// The user's profile language here is the current UI culture.
		public static OcrEngine TryCreateFromUserProfileLanguages ()
		{
			return TryCreateFromLanguage (new Language (CultureInfo.CurrentUICulture.Name));
		}

		public IAsyncOperation<OcrResult> RecognizeAsync (SoftwareBitmap bitmap)
		{
			return Async.Run (() => {
				var png = new MemoryStream ();
				bitmap.Bitmap.Save (png, ImageFormat.Png);
				string tsv = Encoding.UTF8.GetString (Tool.Run ("tesseract", "stdin stdout -l " + Data (RecognizerLanguage) + " tsv", png.ToArray ()));
				var lines = new List<OcrLine> ();
				string last = null;
				foreach (string row in tsv.Split ('\n')) {
					// level page block par line word left top width height conf text; words are level 5.
					string[] f = row.Split ('\t');
					if (f.Length < 12 || f[0] != "5" || f[11].Trim ().Length == 0)
						continue;
					string line = f[2] + " " + f[3] + " " + f[4];
					if (line != last)
						lines.Add (new OcrLine ());
					last = line;
					lines[lines.Count - 1].Words.Add (new OcrWord {
						Text = f[11].Trim (),
						BoundingRect = new Rect (Number (f[6]), Number (f[7]), Number (f[8]), Number (f[9])),
					});
				}
				return new OcrResult { Lines = lines };
			});
		}

		static double Number (string value)
		{
			return double.Parse (value, CultureInfo.InvariantCulture);
		}
	}

	public sealed class OcrResult
	{
		public IReadOnlyList<OcrLine> Lines { get; internal set; }
	}

	public sealed class OcrLine
	{
		public List<OcrWord> Words { get; } = new List<OcrWord> ();
	}

	public sealed class OcrWord
	{
		public string Text { get; internal set; }
		// In the bitmap's pixels.
		public Rect BoundingRect { get; internal set; }
	}
}
