using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Devices
{
	/// <summary>
	/// Supports the SOLNOTEC Twinkly device.
	/// </summary>
	public class SOLNOTECTwinkly : SOLNOTECBaseActions
	{
		#region Constructor

		public SOLNOTECTwinkly() : base()
		{
			poller.onTimedout = polling;
			poller.onException = doException;
		}

		#endregion

		#region UDP service constants

		// Twinkly discovery port.
		public const int discoveryPort = 5555;

		// Twinkly control port.
		public const int defaultPort = 80;

		#endregion

		#region Object model

		// Set to true at the start of Dispose()
		private volatile bool disposing = false;

		// List of controllers.
		public List<TwinklyController> Controllers { get { lock (discoveryLock) { return controllers.ToList(); } } }

		/// <summary>
		/// Values below 1 are treated as 1 by the listening sleep, so 0 still waits 1000 ms.
		/// </summary>
		private int discoveryTime = 3;

		/// <summary>
		/// Amount of time to wait for replies at discovery.
		/// </summary>
		public int discoverySeconds { get { return discoveryTime; } set { discoveryTime = value; } }

		public override void Dispose()
		{
			onConsole?.Invoke("Dispose()");
			try
			{
				// Prevent (most) polling.
				disposing = true;
				// The timer is stopped first so no new poll begins. A poll already waiting on
				// pollingLock sees disposing and returns.
				poller.Dispose();

				// (Any currently active calls will probably fail to access controllers.)
				lock (pollingLock) { foreach (TwinklyController k in Controllers) k.Dispose(); }
			}
			catch (Exception ex) { onException?.Invoke("Dispose()", ex); }
		}

		#endregion

		#region SOLNOTEC interface

		public void setConsole(Action<string> console)
		{
			onConsole = console;
			onConsole?.Invoke("setConsole()");
			poller.onConsole = console;
			foreach (TwinklyController k in Controllers) k.setConsole(console);
		}

		public void setPolling(int seconds)
		{
			onConsole?.Invoke($"setPolling({seconds})");
			pollingSeconds = seconds;
			// Before Link() the value is only stored, and Link() starts the timer with it.
			if (isLinked && !disposing) poller.Start(pollingSeconds);
		}

		/// <summary>
		/// Register Twinkly strings to manually add to the device if present
		/// </summary>
		/// <param name="addresses"></param>
		public void Link(IEnumerable<string> addresses = null)
		{
			onConsole?.Invoke("Link()");
			if (disposing) return;
			try
			{
				onBegin?.Invoke();
				// List of trimmed, non-empty, distinct 'address[:port]' strings.
				List<string> register = (addresses ?? new string[] { }).Select(addr => addr.Trim())
					.Where(addr => !string.IsNullOrEmpty(addr)).Distinct().ToList();

				// Output errors for addresses that aren't valid.
				foreach (string addr in register.Where(addr => !isValidEndPoint(addr)))
				{
					onConsole?.Invoke($"Invalid address {addr}: ignoring");
					onInvalidIP?.Invoke();
				}
				// Only valid addresses are kept. Invalid ones are reported once, here, and are not
				// retried by polling.
				lock (discoveryLock) { registeredAddresses = register.Where(isValidEndPoint).ToList(); }

				// Though they're declared lock over both at times, there's no set order here.
				lock (pollingLock)
				{
					// Discovery and connecting run under pollingLock so a timer poll cannot run
					// them at the same time.
					doDiscovery();
					foreach (TwinklyController c in Controllers) c.doConnect();
				}
				foreach (TwinklyController c in Controllers) doControllerExtras(c);

				isLinked = true;
				isOnline = Controllers.Any(c => c.isOnline);
				if (!Controllers.Any(c => isValidEndPoint(c.endpoint))) onError?.Invoke("No controller specified");

				// Discovery sleeps for at least a second, so Dispose() may have started meanwhile.
				// The timer must not be restarted in that case.
				if (disposing) return;
				poller.Start(pollingSeconds);
				// This reports an all-offline result to the poller, as polling() does after each
				// cycle.
				if (!isOnline) poller.Failed();
			}
			catch (Exception ex) { onException?.Invoke("Link()", ex); return; }
			finally { onEnd?.Invoke(); }
		}

		#endregion

		#region Discovery

		/// <summary>
		/// List of controllers.
		/// </summary>
		private readonly List<TwinklyController> controllers = new List<TwinklyController>();

		// A lock on this object is a lock on work that involves the discovery/address/etc.
		private readonly object discoveryLock = new object();

		// Sources could be broadcast replies or those specified in Link().
		private readonly List<IPEndPoint> discoveredEndpoints = new List<IPEndPoint>();
		private List<string> registeredAddresses = new List<String>();

		// Timer to cause discovery and other calls every pollingSeconds.
		private readonly SOLNOTECPolling poller = new SOLNOTECPolling();

		// Locked while uses that the polling timer triggers happen.
		private readonly object pollingLock = new object();

		/// <summary>
		/// Use UDP to find devices; create devices for them.
		/// </summary>
		private void doDiscovery()
		{
			onConsole?.Invoke("doDiscovery()");
			// Get started.
			try
			{
				// Forget all previous discoveries.
				lock (discoveryLock) { discoveredEndpoints.Clear(); }
				// Set the UDP port to send from and receive at and open it.
				// A period of discoverySeconds seems to ensure receipt.
				using (SOLNOTECUdp udp = new SOLNOTECUdp(IPAddress.Broadcast.ToString(), discoveryPort, false, false, true, true)
				{ localPort = 0, traceRx = false, onConsole = onConsole, onException = onException })
				{
					// The handler is attached before Start() so that replies arriving straight
					// after the send are not lost.
					udp.onDataBytes = doDiscoveryReply;
					udp.Start();
					// Ask all devices to ID themselves.
					byte[] sendBytes = new byte[] { 1 }.Concat(Encoding.ASCII.GetBytes("discover")).ToArray();
					foreach (IPEndPoint device in SOLNOTECUdp.broadcastTargets(discoveryPort, onConsole, onException))
						udp.Send(sendBytes, device);
					// Listen for replies.
					Thread.Sleep(Math.Max(1, discoverySeconds) * 1000);
					// The handler is detached before Stop() so no reply is recorded once the
					// listening window has ended.
					udp.onDataBytes = null;
					udp.Stop();
				}
				// Try each discovered address at the default port.
				List<IPEndPoint> discovered; lock (discoveryLock) { discovered = discoveredEndpoints.ToList(); }
				// The reply's source port is not used. Every broadcast-found address is tried at
				// defaultPort.
				foreach (IPEndPoint device in discovered)
					doDiscoveryReply("", device.Address.ToString(), defaultPort);
				// Try each hard-coded address.
				List<string> registered; lock (discoveryLock) { registered = registeredAddresses.ToList(); }
				foreach (string device in registered)
				{
					string[] parts = device.Split(':');
					int port = defaultPort;
					// Apply different port if specified.
					if (parts.Length > 1) int.TryParse(parts[1], out port);
					doDiscoveryReply("", parts[0], port > 0 ? port : defaultPort);
				}
			}
			catch (Exception ex) { onException?.Invoke("doDiscovery()", ex); }
		}

		/// <summary>
		/// parse a UDP broadcast to determine the device name, address, port.
		/// </summary>
		/// <param name="host"></param>
		/// <param name="udpData"></param>
		private void doDiscoveryReply(IPEndPoint host, byte[] udpData)
		{
			onConsole?.Invoke($"doDiscoveryReply({host}, {udpData?.Length})");
			// Null and length checks to prevent array violations.
			if (host == null || udpData == null || udpData.Length < 7) return;
			// Replies should carry "OK" at bytes 4 and 5; if not, disregard.
			if (udpData[4] != 'O' || udpData[5] != 'K') return;
			// The name is everything after the six header bytes, with trailing NULs dropped. A
			// 7-byte reply, the shortest accepted, gives a one-character name.
			string name = Encoding.ASCII.GetString(udpData, 6, udpData.Length - 6).TrimEnd('\0');
			onConsole?.Invoke($"{host.Address} {name} ({udpData[3]} {udpData[2]} {udpData[1]} {udpData[0]})");

			// Only the first reply from each address is kept. Repeated or duplicate replies in the
			// same window add nothing.
			lock (discoveryLock) { if (discoveredEndpoints.All(r => !r.Address.Equals(host.Address))) discoveredEndpoints.Add(host); }
		}

		/// <summary>
		/// Create a controller from a discovery message.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="host"></param>
		/// <param name="port"></param>
		private void doDiscoveryReply(string name, string host, int port)
		{
			onConsole?.Invoke($"doDiscoveryReply({name}, {host}, {port})");

			// Not much to be done with a controller that has no address.
			if (host == string.Empty) return;

			TwinklyController foundController;
			lock (discoveryLock)
			{
				// A match by name takes precedence over a match by address and port, so a known
				// controller that moved is updated rather than duplicated.
				foundController = controllers.FirstOrDefault(r => r.hasKey(name))
					?? controllers.FirstOrDefault(r => r.hasEndpoint(host, port));
				if (foundController == null)
				{
					foundController = new TwinklyController(this, name, host, port);
					foundController.setConsole(onConsole);
					controllers.Add(foundController);
					// A new controller already holds name, host and port from its constructor, so
					// UpdateAddress() is only for existing ones. It runs after discoveryLock is
					// released.
					return;
				}
			}
			foundController.UpdateAddress(name, host, port);
		}

		/// <summary>
		/// doControllerDiscoveryReply( sender ).
		/// </summary>
		/// <param name="name"></param>
		/// <param name="host"></param>
		/// <param name="port"></param>
		internal void doControllerDiscoveryReply(string name, string host, int port)
		{
			onConsole?.Invoke($"{name} ({host}, {port})");
			// Replies from a controller without a name are ignored, as are all replies once
			// disposing has begun.
			if (!disposing && name != String.Empty) doDiscoveryReply(name, host, port);
		}

		/// <summary>
		/// Removes the source from the list and passes its address to the listed controller
		/// with that name, primarily for cases when a controller has a new address.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		internal bool doControllerEndpointChange(TwinklyController source, string name)
		{
			onConsole?.Invoke($"{source}, {name}");
			TwinklyController listed;
			lock (discoveryLock)
			{
				listed = controllers.FirstOrDefault(c => c != source && c.hasKey(name));
				// Returns false when no other listed controller has that name.
				if (listed == null) return false;
				controllers.Remove(source);
			}
			listed.UpdateAddress(name, source.Address, source.Port);
			source.Dispose();
			return true;
		}

		private static bool isValidEndPoint(string source)
		{
			string[] parts = (source ?? string.Empty).Split(':');
			int port;
			// Splitting on ':' means an address with more than one colon, such as an IPv6 literal,
			// is rejected. A null source is treated as empty and fails to parse.
			if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out IPAddress host))
				return false;
			// With no port part the address is valid. A given port must be 1 to 65535.
			return parts.Length == 1 || (int.TryParse(parts[1], out port) && port > 0 && port < 65536);
		}

		#endregion

		#region Query

		/// <summary>
		/// Query all the devices to get their states.
		/// </summary>
		public void Refresh()
		{
			onConsole?.Invoke("Refresh()");
			if (!disposing) poller.PollNow();
		}

		/// <summary>
		/// Callback from the SOLNOTEC.Support.SOLNOTECPolling class telling the controller to poll.
		/// </summary>
		private void polling()
		{
			onConsole?.Invoke("polling()");
			try
			{
				lock (pollingLock) // Locked to prevent access from the Dispose() method.
				{
					// A poll that got the lock after Dispose() started exits here without touching
					// controllers.
					if (disposing) return;
					// These both hold a lock on the list of available controllers.
					doDiscovery();
					foreach (TwinklyController t in Controllers) t.doConnect();
					isOnline = Controllers.Any(t => t.isOnline);
				}
				// The poller is told the outcome after pollingLock is released.
				if (isOnline) poller.Succeeded();
				else poller.Failed();
				foreach (TwinklyController t in Controllers) doControllerExtras(t);
			}
			catch (Exception ex) { onException?.Invoke("polling()", ex); }
		}

		/// <summary>
		/// doControllerExtras( sender ) passes on all the lights of a controller.
		/// </summary>
		internal void doControllerExtras(TwinklyController sender)
		{
			onConsole?.Invoke($"doControllerExtras({sender})");
			foreach (SOLNOTECBaseDevice light in sender.GetUnreportedDevices()) doLightAdd(light);
		}
		#endregion

		#region Messaging back to SOLNOTEC

		/// <summary>
		/// Pass an AddObject to SOLNOTEC with a device of any type, and the host.
		/// </summary>
		/// <param name="device"></param>
		internal void doLightAdd(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke($"doLightAdd({device})");
			// No messaging back after Dispose() has been called.
			if (!disposing) onAdd?.Invoke(device);
		}

		/// <summary>
		/// Pass an UpdateObject to SOLNOTEC with this device and the host.
		/// </summary>
		/// <param name="device"></param>
		internal void doLightUpdate(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke($"doLightUpdate({device})");
			if (!disposing) onUpdate?.Invoke(device);
		}

		/// <summary>
		/// Pass an exception back up to SOLNOTEC.
		/// </summary>
		/// <param name="device"></param>
		/// <param name="ex"></param>
		private void doException(string device, Exception ex) { onException?.Invoke(device, ex); }

		#endregion
	}
}
