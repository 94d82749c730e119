using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// UDP socket that sends datagrams and hands each one received to onDataBytes.
	/// </summary>
	public class SOLNOTECUdp : IDisposable
	{
		// local port to bind, 0 for any
		public Int32 localPort;

		// print each datagram received
		public Boolean traceRx;

		// debug events
		public Action<String>				onConsole;
		public Action<String, Exception>	onException;

		// each datagram received, while set
		public Action<IPEndPoint, byte[]>	onDataBytes;

		// default remote end point and socket options
		private readonly String _Host;
		private readonly Int32 _Port;
		private readonly Boolean _DontFragment;
		private readonly Boolean _MulticastLoopback;
		private readonly Boolean _ReuseAddress;
		private readonly Boolean _EnableBroadcast;

		// socket and receiving thread
		private Socket _Socket;
		private Thread _Thread;

		/// <summary>
		/// UDP socket for a remote host and port, with its socket options
		/// </summary>
		public SOLNOTECUdp(String host, Int32 port, Boolean dontFragment, Boolean multicastLoopback, Boolean reuseAddress, Boolean enableBroadcast)
		{
			_Host = host;
			_Port = port;
			_DontFragment = dontFragment;
			_MulticastLoopback = multicastLoopback;
			_ReuseAddress = reuseAddress;
			_EnableBroadcast = enableBroadcast;
		}

		/// <summary>
		/// Opens the socket on localPort and starts receiving
		/// </summary>
		public void Start()
		{
			onConsole?.Invoke($"SOLNOTECUdp: Start({localPort})");

			try
			{
				var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, _ReuseAddress);
				socket.DontFragment = _DontFragment;
				socket.MulticastLoopback = _MulticastLoopback;
				socket.EnableBroadcast = _EnableBroadcast;
				socket.Bind(new IPEndPoint(IPAddress.Any, localPort));
				_Socket = socket;
				_Thread = new Thread(() => Receive(socket)) { IsBackground = true };
				_Thread.Start();
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECUdp: Start", ex);
			}
		}

		/// <summary>
		/// Sends a datagram to target, or to the host and port given at construction when null
		/// </summary>
		public void Send(byte[] data, IPEndPoint target)
		{
			onConsole?.Invoke($"SOLNOTECUdp: Send({data?.Length}, {target})");

			try
			{
				_Socket.SendTo(data, target ?? new IPEndPoint(IPAddress.Parse(_Host), _Port));
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECUdp: Send", ex);
			}
		}

		/// <summary>
		/// Closes the socket and ends receiving
		/// </summary>
		public void Stop()
		{
			onConsole?.Invoke("SOLNOTECUdp: Stop");

			_Socket?.Dispose();
			_Socket = null;
			_Thread?.Join();
			_Thread = null;
		}

		// clean disposal
		public void Dispose()
		{
			Stop();
		}

		// receiving thread, ends when the socket closes
		private void Receive(Socket socket)
		{
			var buffer = new byte[65536];
			while (true)
			{
				EndPoint from = new IPEndPoint(IPAddress.Any, 0);
				Int32 length;
				try
				{
					length = socket.ReceiveFrom(buffer, ref from);
				}
				catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException)
				{
					return;
				}
				var data = buffer.Take(length).ToArray();
				if (traceRx)
				{
					onConsole?.Invoke($"SOLNOTECUdp: Rx {from} {BitConverter.ToString(data)}");
				}
				try
				{
					onDataBytes?.Invoke((IPEndPoint)from, data);
				}
				catch (Exception ex)
				{
					onException?.Invoke("SOLNOTECUdp: onDataBytes", ex);
				}
			}
		}

		/// <summary>
		/// The broadcast address of every IPv4 address of every interface that is up, loopback included, at port
		/// </summary>
		public static List<IPEndPoint> broadcastTargets(Int32 port, Action<String> onConsole, Action<String, Exception> onException)
		{
			onConsole?.Invoke($"SOLNOTECUdp: broadcastTargets({port})");

			var targets = new List<IPEndPoint>();
			try
			{
				foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
				{
					// Linux reports loopback as Unknown while it is up.
					var up = nic.OperationalStatus == OperationalStatus.Up
						|| (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback && nic.OperationalStatus == OperationalStatus.Unknown);
					if (!up)
					{
						continue;
					}
					foreach (var unicast in nic.GetIPProperties().UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork))
					{
						var address = unicast.Address.GetAddressBytes();
						var mask = unicast.IPv4Mask.GetAddressBytes();
						var broadcast = new IPAddress(address.Select((b, i) => (byte)(b | ~mask[i])).ToArray());
						if (!targets.Any(t => t.Address.Equals(broadcast)))
						{
							targets.Add(new IPEndPoint(broadcast, port));
						}
					}
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECUdp: broadcastTargets", ex);
			}
			return targets;
		}
	}
}
