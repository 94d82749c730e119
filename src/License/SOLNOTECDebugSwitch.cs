using System;
using System.Reflection;

using Crestron.SimplSharp;

using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
	/// <summary>
	/// Driver debug switch and log, turned on by the start flag, the debug flag files
	/// or the optional alsoOn gate
	///
	/// Usage at the driver code:
	///	public SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), "DriverName", atStart)
	/// the optional alsoOn gate is set before Start and polled every 30 seconds.
	///
	/// @version 5.0.0
	/// </summary>
	public class SOLNOTECDebugSwitch : IDisposable
	{
		// debug events
		public Action<Boolean>				onChanged;
		public Action<String, Exception>	onException;
		public Action<String>				onConsole;

		// optional gate read every 30 seconds
		public Func<Boolean>				alsoOn;

		// logger instance
		private SOLNOTECLogger _Logger = new SOLNOTECLogger();

		// driver assembly
		private Assembly _Assembly;

		// module reference
		private String _Module;

		// debug active
		private Boolean _IsOn;

		// driver version read at start from the embedded resource in the driver assembly
		private String _DriverVersion = "n/a";

		// the starting state of the switch
		private Boolean _atStart;

		// file flags by driver assembly and generic debug
		private SOLNOTECFileFlag _debugFlagSKU;
		private SOLNOTECFileFlag _debugFlagSW;

		// polling of the alsoOn gate
		private SOLNOTECPolling _Polling;

		// alsoOn memory and dispose latch
		private Boolean _AlsoOn;
		private Boolean _Disposed;

		// lock object
		private Object _lock = new Object();

		/// <summary>
		/// Default constructor of a debug switch for a driver project
		/// </summary>
		/// <param name="assembly">GetExecutingAssembly() of the driver assembly</param>
		/// <param name="module">module name of the driver to be displayed with title and version</param>
		/// <param name="atStart">debug switch ON from the start</param>
		public SOLNOTECDebugSwitch(Assembly assembly, String module, Boolean atStart)
		{
			_Assembly = assembly;
			_Module = module;
			_atStart = atStart;

			// With atStart, logging works from construction, before Start runs.
			SetOn(atStart);

			if (isOn)
			{
				StartLogger();
			}
		}

		// logger instance
		public SOLNOTECLogger Logger
		{
			get { return _Logger; }
		}

		// debug switch ON and log active
		public Boolean isOn
		{
			get { return _IsOn; }
		}

		private void SetOn(Boolean value)
		{
			_IsOn = value;
		}

		// driver version read at start, for display for example on the driver debug page
		public String driverVersion
		{
			get { return _DriverVersion; }
		}

		private void SetDriverVersion(String value)
		{
			_DriverVersion = value;
		}

		/// <summary>
		/// Clean disposal of all resources
		/// </summary>
		public void Dispose()
		{
			onConsole?.Invoke("SOLNOTECDebugSwitch Dispose");

			// Latch set first so a Tick or flag change that races disposal returns early.
			_Disposed = true;

			if (_Polling != null) _Polling.Dispose();
			if (_debugFlagSKU != null) _debugFlagSKU.Dispose();
			if (_debugFlagSW != null) _debugFlagSW.Dispose();
			Logger?.Stop();
		}

		/// <summary>
		/// Starts the driver debug switch
		///
		/// The onChanged event is raised whenever the debug state changes:
		///	debug.onChanged += (state) => { debug_handler(); };
		/// </summary>
		public void Start()
		{
			var name = _Assembly.GetName().Name;

			SetDriverVersion(SOLNOTECLicenseFiles.driverVersion(_Assembly));
			// An empty embedded version is shown as "n/a".
			if (driverVersion == String.Empty)
			{
				SetDriverVersion("n/a");
			}
			onConsole?.Invoke("Start: " + name);

			if (_atStart)
			{
				CrestronConsole.PrintLine(_Module + " - " + driverVersion + ": debug switch active at start");
			}

			// Two flags are watched, one named after the driver assembly and one generic "debug";
			// either turns debug on.
			_debugFlagSKU		= new SOLNOTECFileFlag("/user/debug/", name);
			_debugFlagSW		= new SOLNOTECFileFlag("/user/debug/", "debug");

			foreach (var flag in new[] { _debugFlagSKU, _debugFlagSW })
			{
				flag.onException = FlagException;
				flag.onChanged = FlagChanged;
				flag.Start();
			}

			// Without a gate there is no polling, and only the flags drive Changed.
			if (alsoOn == null)
			{
				return;
			}

			_Polling = new SOLNOTECPolling();
			_Polling.lowPriority	= false;
			_Polling.onException	= PollingException;
			_Polling.onTimedout		= Tick;
			_Polling.Start(30);

			// Read the gate now so it doesn't wait for the first 30 second tick.
			Tick();
		}

		// read the optional gate
		private void Tick()
		{
			if (_Disposed)
			{
				return;
			}

			// A throwing gate counts as off.
			Boolean gate = false;
			try
			{
				gate = alsoOn?.Invoke() ?? false;
			}
			catch (Exception ex)
			{
				onException?.Invoke("Exception during alsoOn: ", ex);
			}

			// Only a change of the gate triggers Changed.
			if (gate == _AlsoOn)
			{
				return;
			}

			_AlsoOn = gate;
			Changed();
		}

		/// <summary>
		/// Logs a message to the log file
		/// </summary>
		public void Log(String message)
		{
			Logger.Log(message);
		}

		/// <summary>
		/// Monitors the flag states
		/// </summary>
		private void Changed()
		{
			onConsole?.Invoke("Changed");

			if (_Disposed)
			{
				return;
			}

			Boolean state;
			lock (_lock)
			{
				// debug is on when any of the sources is on
				state = _atStart || _AlsoOn || (_debugFlagSKU?.isSet ?? false) || (_debugFlagSW?.isSet ?? false);

				if (state == isOn)
				{
					return;
				}

				CrestronConsole.PrintLine(_Module + " - " + driverVersion + ": debug switch is " + (state ? "on" : "off"));

				SetOn(state);
				// Turning off stops the logger; turning on starts it again.
				if (state)
				{
					StartLogger();
				}
				else
				{
					Logger.Stop();
				}
			}

			// Raised after the lock is released, so handlers never run while it is held.
			onChanged?.Invoke(state);
		}

		// start the logger with the display sink
		private void StartLogger()
		{
			Logger.Start();
			// The display sink is only set once, so a restart keeps a sink set elsewhere.
			if (Logger.displayMessage == null)
			{
				Logger.displayMessage = Message;
			}
		}

		// flag exception handler
		private void FlagException(String message, Exception ex)
		{
			onException?.Invoke(message, ex);
		}

		// flag change handler
		private void FlagChanged(Boolean state)
		{
			Changed();
		}

		// polling exception handler
		private void PollingException(String message, Exception ex)
		{
			onException?.Invoke(message, ex);
		}

		// log display handler
		private void Message(String message)
		{
			CrestronConsole.PrintLine(_Module + " - " + message);
		}
	}
}
