using System;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// Calls onTimedout every period on its own thread, one poll at a time. After Failed()
	/// the next poll comes after a short retry wait, after Succeeded() at the period.
	/// </summary>
	public class SOLNOTECPolling : IDisposable
	{
		// the wait after a failed poll, at most the period
		public const Int32 retrySeconds = 5;

		// poll event
		public Action						onTimedout;

		// debug events
		public Action<String>				onConsole;
		public Action<String, Exception>	onException;

		// below normal thread priority
		public Boolean lowPriority;

		// polling thread and its wake-up
		private Thread _Thread;
		private readonly AutoResetEvent _Wake = new AutoResetEvent(false);

		// period, retry state, poll request and dispose latch
		private volatile Int32 _Seconds;
		private volatile Boolean _Retry;
		private volatile Boolean _PollNow;
		private volatile Boolean _Disposed;

		// lock object
		private readonly Object _lock = new Object();

		/// <summary>
		/// Starts polling every seconds, or takes the new period when already started
		/// </summary>
		public void Start(Int32 seconds)
		{
			onConsole?.Invoke($"SOLNOTECPolling: Start({seconds})");

			lock (_lock)
			{
				if (_Disposed)
				{
					return;
				}
				_Seconds = Math.Max(1, seconds);
				if (_Thread == null)
				{
					_Thread = new Thread(Run) { IsBackground = true, Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal };
					_Thread.Start();
				}
			}
			_Wake.Set();
		}

		/// <summary>
		/// Runs a poll at once, without waiting for it
		/// </summary>
		public void PollNow()
		{
			onConsole?.Invoke("SOLNOTECPolling: PollNow");

			_PollNow = true;
			_Wake.Set();
		}

		/// <summary>
		/// The last poll succeeded: the next one comes after the period
		/// </summary>
		public void Succeeded()
		{
			_Retry = false;
		}

		/// <summary>
		/// The last poll failed: the next one comes after the retry wait
		/// </summary>
		public void Failed()
		{
			if (!_Retry)
			{
				_Retry = true;
				_Wake.Set();
			}
		}

		/// <summary>
		/// No poll starts after this
		/// </summary>
		public void Dispose()
		{
			onConsole?.Invoke("SOLNOTECPolling: Dispose");

			_Disposed = true;
			_Wake.Set();
		}

		// the polling thread: a wake-up without a poll request starts the wait again
		private void Run()
		{
			while (!_Disposed)
			{
				if (!_PollNow && _Wake.WaitOne((_Retry ? Math.Min(retrySeconds, _Seconds) : _Seconds) * 1000) && !_PollNow)
				{
					continue;
				}
				if (_Disposed)
				{
					return;
				}
				_PollNow = false;
				try
				{
					onTimedout?.Invoke();
				}
				catch (Exception ex)
				{
					onException?.Invoke("SOLNOTECPolling", ex);
				}
			}
		}
	}
}
