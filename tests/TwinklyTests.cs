/*
 * Starts the Twinkly driver the way its host does and checks linking to given addresses, discovery
 * of replying devices, refresh and disposal. Each test builds a driver with Driver(), which sends
 * invalid-address callbacks, errors and console lines into fields of the test instance, and the
 * asserts then read those fields. Simulated devices are bound to loopback addresses for the length
 * of a using block, so discovery only sees the devices that the test created. Console lines come
 * in from the driver's own work, so WaitFor polls for them up to a deadline before asserting.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;

using SOLNOTEC.Devices;
using Xunit;

// Discovery, flag files and the console are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests
{
	// The Twinkly driver as its host starts it; run inside a network namespace with only loopback.
	public class TwinklyTests
	{
		// a device stand-in whose reply is given
		private class FaultyDevice : TwinklyDevice.TwinklyDevice
		{
			private readonly byte[] _reply;
			public FaultyDevice(IPAddress address, byte[] reply) : base("faulty", address) { _reply = reply; }
			/// <summary>
			/// Replies with fixed bytes instead of the normal device reply; the discovery test
			/// expects neither faulty address to be added.
			/// </summary>
			public override byte[] Reply() => _reply;
		}

		/// <summary>
		/// The queue is concurrent because the driver writes lines while the test thread reads
		/// them.
		/// </summary>
		private readonly ConcurrentQueue<String> console = new ConcurrentQueue<String>();
		private Int32 invalid;
		private String error;

		private SOLNOTECTwinkly Driver()
		{
			var twinkly = new SOLNOTECTwinkly { discoverySeconds = 1 };
			// Interlocked keeps the count correct if the callback runs on another thread.
			twinkly.onInvalidIP = () => Interlocked.Increment(ref invalid);
			twinkly.onError = message => error = message;
			twinkly.setConsole(console.Enqueue);
			return twinkly;
		}

		private static String[] Endpoints(SOLNOTECTwinkly twinkly) => twinkly.Controllers.Select(c => c.endpoint).OrderBy(e => e).ToArray();

		private Int32 Count(String line) => console.Count(l => l == line);

		private static void WaitFor(Func<Boolean> done, Int32 seconds = 10)
		{
			// Checks every 50 ms until the condition holds or the deadline passes; the final
			// assert fails the test on a timeout.
			for (var end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end;) Thread.Sleep(50);
			Assert.True(done());
		}

		[Fact]
		public void Link_registers_a_valid_address_and_reports_an_invalid_one()
		{
			using (var twinkly = Driver())
			{
				// The padded text is not an address, and port 99999 is above 65535, so each raises
				// onInvalidIP; the valid address stays offline because nothing answers there.
				twinkly.Link(new[] { "127.0.0.1:8080", " not-an-address ", "127.0.0.1:99999" });

				Assert.Equal(2, invalid);
				Assert.Equal(new[] { "127.0.0.1:8080" }, Endpoints(twinkly));
				Assert.False(twinkly.Controllers.Single().isOnline);
				Assert.True(twinkly.isLinked);
				Assert.Null(error);
			}
		}

		[Fact]
		public void Discovery_adds_one_controller_per_replying_address_at_the_default_port()
		{
			using (new TwinklyDevice.TwinklyDevice("first", IPAddress.Parse("127.0.0.1")))
			using (new TwinklyDevice.TwinklyDevice("again", IPAddress.Parse("127.0.0.1")))
			using (new TwinklyDevice.TwinklyDevice("second", IPAddress.Parse("127.0.0.2")))
			using (new FaultyDevice(IPAddress.Parse("127.0.0.3"), new byte[] { 3, 0, 0, 127, (byte)'N', (byte)'O', (byte)'x' }))
			using (new FaultyDevice(IPAddress.Parse("127.0.0.4"), new byte[] { 4, 0, 0, 127, (byte)'O', (byte)'K' }))
			using (var twinkly = Driver())
			{
				twinkly.Link();

				Assert.Equal(new[] { "127.0.0.1:80", "127.0.0.2:80" }, Endpoints(twinkly));
				Assert.Null(error);
			}
		}

		[Fact]
		public void Link_without_a_valid_controller_reports_an_error()
		{
			using (var twinkly = Driver())
			{
				twinkly.Link(new[] { "not-an-address" });

				Assert.Empty(twinkly.Controllers);
				// When no address is valid, the driver reports this error and adds no controller.
				Assert.Equal("No controller specified", error);
			}
		}

		[Fact]
		public void Refresh_runs_discovery_again_without_a_duplicate_controller()
		{
			using (new TwinklyDevice.TwinklyDevice("first", IPAddress.Parse("127.0.0.1")))
			using (var twinkly = Driver())
			{
				twinkly.Link(new[] { "127.0.0.1:8080", "127.0.0.1" });
				var before = twinkly.Controllers;

				twinkly.Refresh();
				WaitFor(() => Count("doDiscoveryReply(, 127.0.0.1, 8080)") == 2);

				// One doDiscovery line comes from Link and one from Refresh.
				Assert.Equal(2, Count("doDiscovery()"));
				Assert.Equal(new[] { "127.0.0.1:80", "127.0.0.1:8080" }, Endpoints(twinkly));
				// Refresh keeps the same controllers in the same order instead of adding or
				// replacing any.
				Assert.Equal(before, twinkly.Controllers);
			}
		}

		[Fact]
		public void Dispose_stops_polling()
		{
			var twinkly = Driver();
			twinkly.setPolling(1);
			twinkly.Link(new[] { "127.0.0.1:8080" });
			// Waiting for the first poll shows that polling has started before Dispose is called.
			WaitFor(() => Count("polling()") > 0);

			twinkly.Dispose();
			var polls = Count("polling()");
			Thread.Sleep(2500);

			// No poll runs in the 2.5 s after Dispose, which is longer than two one-second polling
			// intervals.
			Assert.Equal(polls, Count("polling()"));
		}
	}
}
