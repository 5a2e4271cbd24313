// Stand-in for the Windows Runtime's Windows.Foundation, which isn't on this machine: the async
// operation types that the helpers wait on, Rect and Size. An operation does its work on a Task.
using System;
using System.Threading.Tasks;

namespace Windows.Foundation
{
	public enum AsyncStatus { Started, Completed, Error }

	public interface IAsyncOperation<TResult>
	{
		AsyncStatus Status { get; }
		TResult GetResults ();
	}

	public interface IAsyncAction
	{
		AsyncStatus Status { get; }
		void GetResults ();
	}

	public struct Rect
	{
		public readonly double X, Y, Width, Height;

		internal Rect (double x, double y, double width, double height)
		{
			X = x; Y = y; Width = width; Height = height;
		}
	}

	public struct Size
	{
		public readonly double Width, Height;

		internal Size (double width, double height)
		{
			Width = width; Height = height;
		}
	}

	// Started while the task runs, then Completed, or Error when the work threw; GetResults gives
	// the result or throws what the work threw.
	sealed class Operation<TResult> : IAsyncOperation<TResult>, IAsyncAction
	{
		readonly Task<TResult> task;

		internal Operation (Func<TResult> work) { task = Task.Run (work); }

		public AsyncStatus Status {
			get {
				return task.IsFaulted ? AsyncStatus.Error : task.IsCompleted ? AsyncStatus.Completed : AsyncStatus.Started;
			}
		}

		public TResult GetResults () { return task.GetAwaiter ().GetResult (); }

		void IAsyncAction.GetResults () { GetResults (); }
	}

	static class Async
	{
		internal static IAsyncOperation<TResult> Run<TResult> (Func<TResult> work)
		{
			return new Operation<TResult> (work);
		}

		internal static IAsyncAction Run (Action work)
		{
			return new Operation<bool> (() => { work (); return true; });
		}
	}
}
