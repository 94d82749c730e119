// Stand-in for a Twinkly device, which is not rebuilt here: it only answers discovery.
// It listens on UDP port 5555 and answers "\x01discover" from its own address with the
// 4 bytes of that address (last byte first), "OK", its name and a NUL.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TwinklyDevice
{
	public class TwinklyDevice : IDisposable
	{
		// discovery port
		public const Int32 discoveryPort = 5555;

		// name and address of the device
		private readonly String _Name;
		private readonly IPAddress _Address;

		// listening and answering sockets
		private readonly UdpClient _Listen;
		private readonly UdpClient _Answer;

		/// <summary>
		/// Device with a name, answering from its own IPv4 address
		/// </summary>
		public TwinklyDevice(String name, IPAddress address)
		{
			_Name = name;
			_Address = address;
			_Listen = new UdpClient();
			_Listen.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			_Listen.Client.Bind(new IPEndPoint(IPAddress.Any, discoveryPort));
			_Answer = new UdpClient(new IPEndPoint(address, 0));
			new Thread(Run) { IsBackground = true }.Start();
		}

		// the discovery reply
		public virtual byte[] Reply()
		{
			return _Address.GetAddressBytes().Reverse().Concat(Encoding.ASCII.GetBytes("OK" + _Name + "\0")).ToArray();
		}

		// answers each discovery request until disposed
		private void Run()
		{
			var request = new byte[] { 1 }.Concat(Encoding.ASCII.GetBytes("discover")).ToArray();
			try
			{
				while (true)
				{
					var from = new IPEndPoint(IPAddress.Any, 0);
					if (_Listen.Receive(ref from).SequenceEqual(request))
					{
						_Answer.Send(Reply(), from);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		// stops answering
		public void Dispose()
		{
			_Listen.Dispose();
			_Answer.Dispose();
		}

		// TwinklyDevice [name [address]]: answers until it is stopped
		public static void Main(String[] args)
		{
			var name = args.Length > 0 ? args[0] : "Twinkly_StandIn";
			var address = IPAddress.Parse(args.Length > 1 ? args[1] : "127.0.0.1");
			using (new TwinklyDevice(name, address))
			{
				Console.WriteLine($"Twinkly device stand-in {name} at {address}, discovery port {discoveryPort}");
				Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}
