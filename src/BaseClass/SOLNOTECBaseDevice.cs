using System;

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// Base of every device a driver hands to the host.
	/// </summary>
	public class SOLNOTECBaseDevice
	{
		// debug events
		public Action<String>				onConsole;
		public Action<String, Exception>	onException;

		// identity
		public String ID				= String.Empty;
		public String MAC				= String.Empty;
		public String Address			= String.Empty;
		public String Name				= String.Empty;
		public String Manufacturer		= String.Empty;
		public String Model				= String.Empty;
		public String FirmwareVersion	= String.Empty;

		// state
		public Boolean isAvailable;
		public Boolean isInitialized;

		// position, 0-based and 1-based
		public Int32 Index;
		public Int32 Number;
	}

	/// <summary>
	/// A device that is pressed, such as a scene or a movie.
	/// </summary>
	public abstract class SOLNOTECButtonDevice : SOLNOTECBaseDevice
	{
		// press the button
		public abstract void setPress();
	}

	/// <summary>
	/// A device that shows a list of buttons.
	/// </summary>
	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
	{
		// the cover type of the list
		public String coverType = String.Empty;
	}
}
