// Stand-in for the Windows Runtime's Windows.Storage and Windows.Storage.Streams, over System.IO.
using System;
using System.IO;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage
{
	public enum FileAccessMode { Read }

	public sealed class StorageFile
	{
		internal readonly string Path;

		StorageFile (string path) { Path = path; }

		public static IAsyncOperation<StorageFile> GetFileFromPathAsync (string path)
		{
			return Async.Run (() => {
				if (!File.Exists (path))
					throw new FileNotFoundException ("file not found", path);
				return new StorageFile (path);
			});
		}

		public IAsyncOperation<IRandomAccessStream> OpenAsync (FileAccessMode accessMode)
		{
			return Async.Run<IRandomAccessStream> (() => new FileRandomAccessStream (Path));
		}
	}
}

namespace Windows.Storage.Streams
{
	public interface IRandomAccessStream : IDisposable
	{
	}

	public sealed class InMemoryRandomAccessStream : IRandomAccessStream
	{
		internal readonly MemoryStream Stream = new MemoryStream ();

		public void Dispose () { Stream.Dispose (); }
	}

	// A file opened for reading, read by path (libgdiplus reads a JPEG's EXIF data only from a file).
	sealed class FileRandomAccessStream : IRandomAccessStream
	{
		internal readonly string Path;

		internal FileRandomAccessStream (string path) { Path = path; }

		public void Dispose () { }
	}
}
