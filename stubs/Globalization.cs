// Stand-in for the Windows Runtime's Windows.Globalization.Language, over .NET's CultureInfo.
using System.Globalization;

namespace Windows.Globalization
{
	public sealed class Language
	{
		// A tag that names no culture throws CultureNotFoundException.
		public Language (string languageTag)
		{
			LanguageTag = CultureInfo.GetCultureInfo (languageTag).Name;
		}

		public string LanguageTag { get; private set; }
	}
}
