using System;
using System.Collections.Generic;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using Xunit;

namespace SOLNOTEC.Tests
{
	// The SDK interlock button list as a caller builds it.
	public class InterlockTests
	{
		private class Owner : ICPLLCOwner
		{
		}

		// the list as a caller builds it, with its UI list in view
		private class Interlock : CPLLCSDKDeviceListInterlock
		{
			public Interlock(SOLNOTECListButtonsDevice device) : base(new Owner(), device, "scene", 6) { }
			public CPLLCSDKExtensionUIButtonList List => _list;
		}

		[Fact]
		public void It_holds_an_interlock_list_whose_current_mode_is_the_last_set()
		{
			var lines = new List<String>();
			var list = new Interlock(new SOLNOTECListButtonsDevice { Name = "Scenes" }) { onConsole = lines.Add };

			var ui = Assert.IsType<CPLLCSDKExtensionUIListInterlock>(list.List);
			Assert.Equal(("scene", 6), (ui.Item, ui.Number));
			Assert.Equal("", list.Current);

			list.setMode("night");
			list.setMode("day");
			Assert.Equal("day", list.Current);
			Assert.Equal(new[] { "Scenes: Set Interlock List Mode: night", "Scenes: Set Interlock List Mode: day" }, lines);

			list.setMode(null);
			Assert.Equal("", list.Current);
		}
	}
}
