using System;

namespace SOLNOTEC.Devices
{
	/// <summary>
	/// Represents a single playable movie of a Twinkly controller plus the
	/// index of that movie in device memory.
	/// Provides a press property to play this movie.
	///
	/// @version 5.0.0
	/// </summary>
	public class TwinklyMovie : BaseClass.SOLNOTECButtonDevice
	{
		// the logical controller hosting this movie
		private TwinklyController _Controller;

		// unique key of the movie
		private String _Key;

		// user title of the movie, empty when unknown
		private String _Title;

		// label - title or fallback
		private String _Label;

		// saved state of this movie
		private Boolean _Saved = true;

		/// <summary>
		/// Constructs a new Twinkly movie device object instance
		/// </summary>
		/// <param name="controller">hosting TwinklyController</param>
		/// <param name="key">unique key of the movie</param>
		/// <param name="index">slot in device memory</param>
		/// <param name="title">user title, empty when unknown</param>
		internal TwinklyMovie(TwinklyController controller, String key, Int32 index, String title)
		{
			SetController(controller);
			SetKey(key);
			SetTitle(title);
			// The fallback label is 1-based, e.g. index 0 -> "Mode 1".
			SetLabel((title != String.Empty) ? title : String.Format("Mode {0}", index + 1));

			// The controller MAC prefix keeps movies with the same key on different controllers
			// distinct.
			ID = controller.MAC + "_" + key;
			MAC = controller.MAC;
			Address = controller.Address;
			Name = controller.Name + " - " + Label;
			Index = index;
			// Number is the 1-based form of Index.
			Number = index + 1;
			Manufacturer = "Twinkly";
			Model = "Movie";

			isAvailable = true;
			isInitialized = true;
		}

		/// <summary>
		/// Gets a reference to the hosting controller object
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
		/// Gets the unique key of the movie
		/// </summary>
		public String Key
		{
			get { return _Key; }
		}

		private void SetKey(String value)
		{
			_Key = value;
		}

		/// <summary>
		/// Gets the user title, empty when unknown
		/// </summary>
		public String Title
		{
			get { return _Title; }
		}

		private void SetTitle(String value)
		{
			_Title = value;
		}

		/// <summary>
		/// Gets the label of this movie
		/// </summary>
		public String Label
		{
			get { return _Label; }
		}

		private void SetLabel(String value)
		{
			_Label = value;
		}

		/// <summary>
		/// Gets the saved state of this movie
		/// </summary>
		public Boolean isSaved
		{
			get { return _Saved; }
		}

		internal void SetSaved(Boolean value)
		{
			_Saved = value;
		}

		// text representation
		public override String ToString()
		{
			return String.Format("ID: {0},\nName: {1}, Index: {2},\nAvailable: {3}",
								ID,
								Name,
								Index,
								(isAvailable) ? String.Empty : "(offline)"
								);
		}

		// adopt the slot and title discovered during refresh
		internal void movieState(Int32 index, String title)
		{
			onConsole?.Invoke(String.Format("movieState: {0} slot {1}, title: {2}", Name, index, title));
			Index = index;
			Number = index + 1;

			// The label is only recomputed when the title changes. A new index with the same empty
			// title keeps the old "Mode n" label.
			if (title != Title)
			{
				SetLabel((title != String.Empty) ? title : String.Format("Mode {0}", index + 1));
			}
			SetTitle(title);
			Name = Controller.Name + " - " + Label;
		}

		/// <summary>
		/// Plays this movie on the hosting controller
		/// </summary>
		public override void setPress()
		{
			onConsole?.Invoke("setPress: " + Name + " -> movie mode");
			Controller.movieSelect(this);
		}
	}
}
