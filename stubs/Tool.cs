// Part of the Windows Runtime stand-in: starts one of Debian's programs that does the work
// (pdfinfo, pdftoppm, tesseract) and gives back what it wrote to stdout.
using System.Diagnostics;
using System.IO;

static class Tool
{
	// Fails with the program's stderr when it exits with anything but 0.
	internal static byte[] Run (string program, string arguments, byte[] input = null)
	{
		var start = new ProcessStartInfo (program, arguments) {
			UseShellExecute = false, RedirectStandardInput = input != null,
			RedirectStandardOutput = true, RedirectStandardError = true,
		};
		using (var process = Process.Start (start)) {
			var error = process.StandardError.ReadToEndAsync ();
			var output = new MemoryStream ();
			var copy = process.StandardOutput.BaseStream.CopyToAsync (output);
			if (input != null)
				using (var stdin = process.StandardInput.BaseStream)
					stdin.Write (input, 0, input.Length);
			copy.Wait ();
			process.WaitForExit ();
			if (process.ExitCode != 0)
				throw new IOException (program + ": " + error.Result.Trim ());
			return output.ToArray ();
		}
	}

	internal static string Quote (string path)
	{
		return "\"" + path + "\"";
	}
}
