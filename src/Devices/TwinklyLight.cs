using System;
using Newtonsoft.Json.Linq;


namespace SOLNOTEC.Devices
{
	/// <summary>
	/// Based on the real state of a device, keeps track of whether the device is logically on and all dimmer properties:
	/// intensity and color
	///
	/// Normalizing the color to the HSV model helps us keep track of state very easily:
	///  - color properties (H, S)
	///  - intensity property (V), the dimmer brightness level when up
	///  - isOn property (turned on or off) determines if the device is currently up at the brightness level.
	///
	/// @version 5.0.0
	/// </summary>
	public class TwinklyLight : BaseClass.SOLNOTECLightDevice
	{
		// 2% -> pure white
		public const double whiteBelow = 0.02;

		// the controller hosting this light
		private TwinklyController _Controller;

		// the logical mode of the light
		private String _DeviceMode = String.Empty;

		// the logical movie of the light when in movie mode: -1 off, 0-(n-1) index
		private Int32 _Movie = -1;

		// the logical brightness level of the light, either write intensity or device brightness
		private Double _Brightness = 1;

		// the logical mode when turned on
		private String _LogicalMode = String.Empty;

		// the logical H and S of the last color sent or read
		private Double _LogicalH = -1;
		private Double _LogicalS = -1;

		/// <summary>
		/// Constructs a new Twinkly light device object instance
		/// </summary>
		/// <param name="controller">TwinklyController object for this light</param>
		internal TwinklyLight(TwinklyController controller)
		{
			SetController(controller);

			ID = controller.MAC;
			MAC = controller.MAC;
			Name = controller.Name;
			Address = controller.Address;
			Manufacturer = "Twinkly";
			Model = (controller.ProductCode == String.Empty) ? "Twinkly Light" : controller.ProductCode;
			FirmwareVersion = controller.Firmware;

			// Device levels run 0 to 100, the same range the brightness sends below are clamped
			// to.
			IScale.deviceMin = 0;
			IScale.deviceMax = 100;

			// all capabilities are fixed at discovery
			isDimmable = controller.hasBrightness;
			isColor = controller.hasColor;
			isCCT = false;
			Mode = BaseClass.SOLNOTECLightMode.hsv;

			isAvailable = true;
			isInitialized = true;
		}

		/// <summary>
		/// Gets a reference to the hosting controller
		/// </summary>
		public TwinklyController Controller
		{
			get { return _Controller; }
		}

		private void SetController(TwinklyController value)
		{
			_Controller = value;
		}

		/// <summary>
		/// Gets the device mode reported or last set, for example off, movie, rt, demo
		/// </summary>
		public String DeviceMode
		{
			get { return _DeviceMode; }
		}

		private void SetDeviceMode(String value)
		{
			_DeviceMode = value;
		}

		/// <summary>
		/// Gets the info value for movie: the logical movie index, -1 off, 0-(n-1) by index
		/// </summary>
		public Int32 Movie
		{
			get { return _Movie; }
		}

		private void SetMovie(Int32 value)
		{
			_Movie = value;
		}

		// text representation
		public override String ToString()
		{
			return String.Format("ID: {0},\nName: {1},\nAddress: {2} {3},\nisOn: {4},\nBrightness: {5},\nMode: {6},\nColor: ({7}, {8}, {9}),\nMovie: {10}",
								ID,
								Name,
								Address,
								(isAvailable) ? String.Empty : "(offline)",
								(isOn) ? "ON" : "OFF",
								_Brightness,
								DeviceMode,
								H,
								S,
								W,
								Movie
								);
		}

		// get device state from http state object
		internal void deviceState(String mode, Int64? brightness, JObject color, Int64? movie)
		{
			onConsole?.Invoke(String.Format("deviceState: {0} state is {1}, brightness:{2}, movie:{3}", ID, mode, brightness, movie));
			try
			{
				if (!String.IsNullOrEmpty(mode))
				{
					SetDeviceMode(mode);
					// Any mode other than "off" counts as on, including "demo".
					isOn = (mode != "off");
					// A reported demo mode is never stored as the mode to restore, so setOn does
					// not return to demo from a read.
					if (isOn && (mode != "demo"))
					{
						_LogicalMode = mode;
					}
				}

				// A missing or zero brightness keeps the last level, so a later setOn still
				// restores a visible level.
				if (brightness.HasValue && (brightness > 0))
				{
					_Brightness = IScale.fromDevice((Double)brightness);
				}
				I = (isOn) ? _Brightness : 0;
				// The movie index only counts in movie mode; every other mode reports -1.
				SetMovie((DeviceMode == "movie" && movie.HasValue) ? (Int32)movie : -1);

				// Non-color lights or a state without color leave H, S and the remembered
				// _LogicalH/_LogicalS untouched.
				if (!isColor || color == null)
				{
					return;
				}
				R = deviceColorProperty(color, "r");
				G = deviceColorProperty(color, "g");
				B = deviceColorProperty(color, "b");
				W = deviceColorProperty(color, "w");
				// A white-only color sets saturation to 0 and keeps the hue. All channels zero
				// leaves H and S unchanged.
				if (R + G + B == 0 && W > 0)
				{
					S = 0;
				}
				else if (R + G + B > 0)
				{
					// RGBtoHSV may change I; the level derived from brightness is saved and put
					// back.
					Double i = I;
					BaseClass.SOLNOTECLightDevice.RGBtoHSV(this);
					I = i;
				}

				Mode = BaseClass.SOLNOTECLightMode.hsv;
				// Remembering the color just read lets setColor treat a request for the same H and
				// S as a level-only change.
				_LogicalH = H;
				_LogicalS = S;
			}
			catch (Exception ex)
			{
				onException?.Invoke("Exception during deviceState: " + ID, ex);
			}
		}

		// adopt the movie index selected on the controller
		internal void movieState(Int32 movie)
		{
			onConsole?.Invoke(String.Format("movieState: {0} adopting movie {1}", ID, movie));

			isOn = true;
			SetDeviceMode("movie");
			_LogicalMode = "movie";
			SetMovie(movie);
			I = _Brightness;
		}

		private static Int16 deviceColorProperty(JObject color, String key)
		{
			// A missing key counts as 0, and values are clamped to 0..255 before the Int16 cast,
			// e.g. 300 -> 255, -5 -> 0.
			return (Int16)Math.Max(0, Math.Min(255, (Int64?)color[key] ?? 0));
		}

		/// <summary>
		/// Sets the dimmer to ON restoring the last mode and intensity
		/// </summary>
		public override void setOn()
		{
			onConsole?.Invoke("setOn: " + ID);

			Boolean ok;
			// Local state and the send happen under the controller lock so concurrent commands
			// don't interleave. The failure report runs after the lock is released.
			lock (Controller.syncRoot)
			{
				ok = throughputRestore();
			}
			if (!ok)
			{
				Controller.RequestRefresh();
			}
		}

		/// <summary>
		/// Sets the dimmer to OFF but keeping track of last color and level
		/// </summary>
		public override void setOff()
		{
			onConsole?.Invoke("setOff: " + ID);

			Boolean ok;
			lock (Controller.syncRoot)
			{
				// Local state goes to off before the send and stays off even when the send fails.
				isOn = false;
				I = 0;
				SetMovie(-1);
				SetDeviceMode("off");
				ok = Controller.throughputModeSet("off");
			}
			if (!ok)
			{
				Controller.RequestRefresh();
			}
		}

		/// <summary>
		/// Toggles the behaviour of the dimmer ON/OFF
		/// </summary>
		public void setToggle()
		{
			onConsole?.Invoke("setToggle: " + ID);

			if (isOn)
			{
				setOff();
			}
			else
			{
				setOn();
			}
		}

		/// <summary>
		/// Sets the current intensity level to the given logical value
		/// </summary>
		public override void setI()
		{
			onConsole?.Invoke(String.Format("setI: {0} -> {1}", ID, I));

			level(I);
		}

		// dimmer off for values that map zero, otherwise throughput and control the dimmer
		private void level(Double dimmer)
		{
			onConsole?.Invoke(String.Format("level: {0} -> {1}", ID, dimmer));

			// Levels that map to 0 on the device turn the light off instead of sending a zero
			// brightness.
			if (IScale.toDevice(dimmer) <= 0)
			{
				setOff();
				return;
			}

			Boolean ok;
			lock (Controller.syncRoot)
			{
				I = dimmer;
				ok = throughputLevel();
			}
			if (!ok)
			{
				Controller.RequestRefresh();
			}
		}

		/// <summary>
		/// Sets the current color hue to the given logical value
		/// </summary>
		public override void setH()
		{
			onConsole?.Invoke("setH: " + ID);

			setColor();
		}

		/// <summary>
		/// Sets the current color saturation to the given logical value
		/// </summary>
		public override void setS()
		{
			onConsole?.Invoke("setS: " + ID);

			setColor();
		}

		/// <summary>
		/// Sets the current color to the given logical HSV values
		/// </summary>
		public override void setHSV()
		{
			onConsole?.Invoke("setHSV: " + ID);

			setColor();
		}

		/// <summary>
		/// Color temperature is not supported, only the intensity is applied
		/// </summary>
		public override void setT()
		{
			onConsole?.Invoke("setT: " + ID);

			write(I);
		}

		/// <summary>
		/// Color temperature is not supported, only the intensity is applied
		/// </summary>
		public override void setTV()
		{
			onConsole?.Invoke("setTV: " + ID);

			write(I);
		}

		/// <summary>
		/// Sets the current color and dimmer to the given logical values R, G, B and intensity
		/// </summary>
		public override void setRGB()
		{
			onConsole?.Invoke(String.Format("setRGB: {0} -> {1}, {2}, {3}", ID, R, G, B));

			// Keep the requested intensity; only the color part of the RGB conversion is used.
			Double i = I;
			BaseClass.SOLNOTECLightDevice.RGBtoHSV(this);
			I = i;
			setColor();
		}

		// turn the light ON - restore the last mode and intensity
		private Boolean throughputRestore()
		{
			onConsole?.Invoke("throughput restore - turn the dimmer ON: " + ID + " (restore last state: " + _LogicalMode + ")");

			String state = _LogicalMode;
			if (state == String.Empty)
			{
				// With no remembered mode, the default is movie when saved movies exist or the light
				// has no color, otherwise rt.
				state = (Controller.HasSavedMovies() || !Controller.hasColor) ? "movie" : "rt";
			}

			isOn = true;
			I = _Brightness;

			SetDeviceMode(state);

			if (Controller.throughputModeSet(state))
			{
				_LogicalMode = state;
				return true;
			}
			// The fallback is rt for color lights and demo otherwise. There is no second attempt
			// when the first mode already was the fallback or rt.
			String retry = (Controller.hasColor) ? "rt" : "demo";
			if (state == retry || state == "rt")
			{
				return false;
			}
			SetDeviceMode(retry);
			// The fallback is never movie mode, so the movie index is cleared.
			SetMovie(-1);
			if (!Controller.throughputModeSet(retry))
			{
				return false;
			}
			_LogicalMode = retry;
			return true;
		}

		/// <summary>
		/// Sets the intensity to the given logical level
		/// </summary>
		private Boolean throughputLevel()
		{
			onConsole?.Invoke(String.Format("throughput level: {0} -> dimmer {1}", ID, I));

			_Brightness = I;

			// Sent value is clamped to 1..100. Lights without brightness skip the send and count
			// as success.
			Boolean ok = (!Controller.hasBrightness) || Controller.throughputBrightness(Math.Max(1, Math.Min(100, IScale.toDevice(_Brightness))));

			if (!isOn)
			{
				// Restore runs even when the brightness send failed; both must succeed for ok.
				ok = throughputRestore() && ok;
			}
			return ok;
		}

		// color control - the logical R,G,B provide the latest and final state (last write wins)
		private void setColor()
		{
			onConsole?.Invoke(String.Format("setColor: {0} H={1}, S={2}, I={3}", ID, H, S, I));

			if (!isColor)
			{
				write(I);
				return;
			}

			Double h = H;
			Double s = S;
			Double i = I;

			Boolean ok;
			// A white or unchanged request only counts as such once a mode is known or saved movies
			// exist.
			Boolean whiteRequest = _LogicalMode != String.Empty || Controller.HasSavedMovies();
			// An H and S within 0.005 of the last color read or sent count as unchanged.
			Boolean freshRead = _LogicalH >= 0 && Math.Abs(h - _LogicalH) < 0.005 && Math.Abs(s - _LogicalS) < 0.005;

			// outside realtime mode, white requests and unchanged colors only set the level
			if (whiteRequest && _LogicalMode != "rt" && (s < whiteBelow || freshRead))
			{
				write(i);
				return;
			}

			lock (Controller.syncRoot)
			{
				Mode = BaseClass.SOLNOTECLightMode.hsv;
				H = h;
				S = s;
				I = 1.0;     // render at full hardware level, I is applied later
				BaseClass.SOLNOTECLightDevice.HSVtoRGB(this);
				I = i;
				Boolean white = Controller.isRGBW && s < whiteBelow;   // only pure W
				W = (Int16)((white) ? 255 : 0);

				// build the color object with the byte values for the desired hardware on state
				JObject state;
				if (white)
				{
					state = new JObject
					{
						{ "r", 0 },
						{ "g", 0 },
						{ "b", 0 },
						{ "w", 255 }
					};
				}
				else if (Controller.isRGBW)
				{
					state = new JObject
					{
						{ "r", R },
						{ "g", G },
						{ "b", B },
						{ "w", 0 }
					};
				}
				else
				{
					state = new JObject
					{
						{ "r", R },
						{ "g", G },
						{ "b", B }
					};
				}

				// _LogicalMode becomes rt and the color is remembered even when this send fails.
				ok = Controller.throughputState(state);
				_LogicalMode = "rt";
				SetMovie(-1);
				_LogicalH = h;
				_LogicalS = s;

				// A positive level turns the light on in rt mode. Zero only switches an already-on
				// light to rt and leaves brightness alone.
				if (i > 0)
				{
					_Brightness = i;
					if (Controller.hasBrightness)
					{
						ok = Controller.throughputBrightness(Math.Max(1, Math.Min(100, IScale.toDevice(_Brightness)))) && ok;
					}
					isOn = true;
					SetDeviceMode("rt");
					ok = Controller.throughputModeSet("rt") && ok;
				}
				else if (isOn)
				{
					// The rt mode is only sent when the device is not already in it.
					Boolean loaded = DeviceMode == "rt";
					SetDeviceMode("rt");
					if (!loaded)
					{
						ok = Controller.throughputModeSet("rt") && ok;
					}
				}
				I = (isOn) ? _Brightness : 0;
			}
			if (!ok)
			{
				Controller.RequestRefresh();
			}
		}

		// pure dimmer level write - dimmer zero keeps the current state
		private void write(Double dimmer)
		{
			onConsole?.Invoke(String.Format("write: {0} dimmer {1}", ID, dimmer));

			Mode = BaseClass.SOLNOTECLightMode.hsv;

			if (dimmer > 0)
			{
				level(dimmer);
				return;
			}
			I = (isOn) ? _Brightness : 0;
		}
	}
}
