using System;
using System.IO;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// While started, appends each line to the log file in /user/debug/ and hands it to displayMessage.
	/// </summary>
	public class SOLNOTECLogger
	{
		// the log file
		public const String folder = "/user/debug/";
		public const String fileName = "debug.log";

		// display sink
		public Action<String> displayMessage;

		// logging active
		private volatile Boolean _Started;

		// lock object
		private readonly Object _lock = new Object();

		// starts logging, with the log folder made when missing
		public void Start()
		{
			try
			{
				SOLNOTECFile.EnsureDirectory(folder);
			}
			catch (Exception ex)
			{
				displayMessage?.Invoke("log folder: " + ex.Message);
			}
			_Started = true;
		}

		// stops logging
		public void Stop()
		{
			_Started = false;
		}

		// logs a line while started
		public void Log(String message)
		{
			if (!_Started)
			{
				return;
			}
			try
			{
				lock (_lock)
				{
					File.AppendAllText(Path.Combine(folder, fileName), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
				}
			}
			catch (Exception ex)
			{
				displayMessage?.Invoke("log file: " + ex.Message);
			}
			displayMessage?.Invoke(message);
		}
	}
}
