using System;

using SOLNOTEC.Devices;
using SOLNOTEC.License;

namespace Example
{
	/// <summary>
	/// The driver host's part: links the Twinkly driver to the addresses given and polls
	/// until a line is entered or standard input ends.
	/// </summary>
	public static class Program
	{
		public static void Main(String[] args)
		{
			var twinkly = new SOLNOTECTwinkly();
			var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECTwinkly).Assembly, "Twinkly", false);

			// while debug is on, the driver's console goes to the debug log
			debug.onChanged = on => twinkly.setConsole(on ? debug.Log : null);
			debug.Start();

			twinkly.onAdd = device => Console.WriteLine("onAdd: " + device.Name);
			twinkly.onUpdate = device => Console.WriteLine("onUpdate: " + device.Name);
			twinkly.onError = message => Console.WriteLine("onError: " + message);
			twinkly.onInvalidIP = () => Console.WriteLine("onInvalidIP");

			twinkly.setPolling(10);
			twinkly.Link(args);
			PrintControllers(twinkly);

			Console.ReadLine();
			PrintControllers(twinkly);
			twinkly.Dispose();
			debug.Dispose();
		}

		// each controller as address:port, online or offline
		private static void PrintControllers(SOLNOTECTwinkly twinkly)
		{
			foreach (var controller in twinkly.Controllers)
			{
				Console.WriteLine(controller.endpoint + " " + (controller.isOnline ? "online" : "offline"));
			}
		}
	}
}
