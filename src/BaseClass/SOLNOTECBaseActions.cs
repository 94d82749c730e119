using System;

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// Base of a driver's actions: the events it raises to the host and its link state.
	/// </summary>
	public class SOLNOTECBaseActions : IDisposable
	{
		// debug events
		public Action<String>				onConsole;
		public Action<String, Exception>	onException;

		// link events
		public Action						onBegin;
		public Action						onEnd;
		public Action						onInvalidIP;
		public Action<String>				onError;

		// device events
		public Action<SOLNOTECBaseDevice>	onAdd;
		public Action<SOLNOTECBaseDevice>	onUpdate;

		// link state
		public Boolean isLinked;
		public Boolean isOnline;

		// polling period in seconds
		public Int32 pollingSeconds = 60;

		// releases the driver's resources
		public virtual void Dispose()
		{
		}
	}
}
