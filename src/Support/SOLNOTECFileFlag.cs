using System;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// Watches whether a flag file exists: read at Start, then every few seconds, with onChanged on each change.
	/// </summary>
	public class SOLNOTECFileFlag : IDisposable
	{
		// seconds between reads
		public const Int32 pollSeconds = 2;

		// events
		public Action<String, Exception>	onException;
		public Action<Boolean>				onChanged;

		// flag file
		private readonly String _Folder;
		private readonly String _Name;

		// rereads of the flag
		private readonly SOLNOTECPolling _Polling = new SOLNOTECPolling();

		/// <summary>
		/// Flag file name in folder
		/// </summary>
		public SOLNOTECFileFlag(String folder, String name)
		{
			_Folder = folder;
			_Name = name;
		}

		// flag file present at the last read
		public Boolean isSet { get; private set; }

		// reads the flag now and then every few seconds
		public void Start()
		{
			_Polling.onTimedout = Read;
			_Polling.onException = onException;
			Read();
			_Polling.Start(pollSeconds);
		}

		// reads the flag, onChanged when it changed
		private void Read()
		{
			var state = SOLNOTECFile.Exists(_Folder, _Name);
			if (state == isSet)
			{
				return;
			}
			isSet = state;
			onChanged?.Invoke(state);
		}

		// stops reading
		public void Dispose()
		{
			_Polling.Dispose();
		}
	}
}
