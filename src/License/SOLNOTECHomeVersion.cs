using System;
using System.Text.RegularExpressions;

using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
	/// <summary>
	/// Home application version read from the control system console,
	/// used by drivers declaring a minimum version.
	///
	/// @version 5.0.0
	/// </summary>
	public static class SOLNOTECHomeVersion
	{
		// debug events
		public static Action<String>			onConsole;
		public static Action<String, Exception>	onException;

		// major and minor parsed out of the version, read tries and time of the last try
		private static Int32 _Major;
		private static Int32 _Minor;
		private static Int32 _Tries;
		private static Int32 _TickCount;

		// read once
		private static readonly Object _lock = new Object();
		private static String _version = String.Empty;

		/// <summary>
		/// The raw home version string, empty before or when the read failed
		/// </summary>
		public static String version()
		{
			onConsole?.Invoke("version");

			lock (_lock)
			{
				Read();
				return _version;
			}
		}

		/// <summary>
		/// Home version at least major.minor - unparseable version returns unknown
		/// </summary>
		public static Boolean atLeast(Int32 major, Int32 minor, Boolean unknown = false)
		{
			onConsole?.Invoke($"atLeast: {major}.{minor}");

			lock (_lock)
			{
				Read();
				// Example: a home version of 2.5 gives atLeast(2, 3) true and atLeast(3, 0) false.
				return (_version == String.Empty) ? unknown : (_Major > major || (_Major == major && _Minor >= minor));
			}
		}

		// read guarded - after 3 tries at most once a minute
		private static void Read()
		{
			// A successful read is cached for the process lifetime.
			if (_version != String.Empty)
			{
				return;
			}
			// The first three tries run on demand. After that, at most one try every 60000 ms.
			if (_Tries >= 3 && Environment.TickCount - _TickCount < 60000)
			{
				return;
			}
			_Tries++;
			_TickCount = Environment.TickCount;
			onConsole?.Invoke($"Read - try {_Tries}");

			try
			{
				var output = String.Empty;
				var success = CrestronConsole.SendControlSystemCommand("version", ref output);

				var m = Parse(output);
				onConsole?.Invoke($"command result: {success}, parsed: {m.Success}");

				if (!m.Success)
				{
					return;
				}

				_Major = int.Parse(m.Groups[2].Value);
				_Minor = int.Parse(m.Groups[3].Value);
				// _version is set last, so a failing parse, e.g. a number overflowing Int32,
				// leaves it empty and the version unknown.
				_version = m.Groups[1].Value;
			}
			catch (Exception e)
			{
				onException?.Invoke("Exception in SOLNOTECHomeVersion (home version is unknown):", e);
			}
		}

		// home version from the first matching branding
		private static Match Parse(String console)
		{
			onConsole?.Invoke("Parse");

			var match = Match.Empty;
			foreach (var branding in new[] { "Home Control for Apple Home", "Home Theater Designer OnCue" })
			{
				// Group 1 is the full version, 2 the major and 3 the minor, e.g. "version 3.14.2"
				// -> "3.14.2", 3, 14.
				match = Regex.Match(console ?? String.Empty, Regex.Escape(branding) + " version (([0-9]+)\\.([0-9]+)(?:\\.[0-9]+)*)");
				if (match.Success)
				{
					break;
				}
			}
			return match;
		}
	}
}
