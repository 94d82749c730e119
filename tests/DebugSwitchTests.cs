using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

using SOLNOTEC.Devices;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
	// The driver debug switch as a driver builds it, on the control system's /user/debug/ flags.
	public class DebugSwitchTests : IDisposable
	{
		private const String flags = "/user/debug/";
		/// <summary>
		/// A flag named after the driver's assembly affects this driver only, while the plain debug
		/// flag is shared by every driver.
		/// </summary>
		private static readonly String assemblyFlag = flags + typeof(SOLNOTECTwinkly).Assembly.GetName().Name;
		private const String debugFlag = flags + "debug";

		private readonly TextWriter stdout = Console.Out;
		private readonly StringWriter console = new StringWriter();
		private readonly ConcurrentQueue<Boolean> changes = new ConcurrentQueue<Boolean>();
		private readonly ConcurrentQueue<String> exceptions = new ConcurrentQueue<String>();

		public DebugSwitchTests()
		{
			// File.Delete does nothing for a missing file but throws when the folder is missing,
			// so the folder is created first.
			Directory.CreateDirectory(flags);
			File.Delete(assemblyFlag);
			File.Delete(debugFlag);
			// The switch writes from its own thread while the test reads, so the captured console
			// is wrapped in a synchronized writer.
			Console.SetOut(TextWriter.Synchronized(console));
		}

		public void Dispose()
		{
			Console.SetOut(stdout);
			File.Delete(assemblyFlag);
			File.Delete(debugFlag);
		}

		private SOLNOTECDebugSwitch Switch(Boolean atStart, Func<Boolean> alsoOn = null)
		{
			var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECTwinkly).Assembly, "Twinkly", atStart) { alsoOn = alsoOn };
			debug.onChanged = changes.Enqueue;
			debug.onException = (message, ex) => exceptions.Enqueue(message + ex.Message);
			return debug;
		}

		private static void WaitFor(Func<Boolean> done)
		{
			// Checks every 50 ms for up to 10 s, then asserts once more so a change that lands
			// right at the deadline still passes.
			for (var end = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < end;) Thread.Sleep(50);
			Assert.True(done());
		}

		[Fact]
		public void At_start_it_is_on_and_logs_to_console_and_file()
		{
			using (var debug = Switch(true))
			{
				Assert.True(debug.isOn);
				var message = "logged " + Guid.NewGuid();
				debug.Log(message);
				debug.Start();

				Assert.Contains("Twinkly - " + message, console.ToString());
				Assert.Contains(message, File.ReadAllText(flags + "debug.log"));
				Assert.Contains("Twinkly - 5.0.0: debug switch active at start", console.ToString());
				Assert.Equal("5.0.0", debug.driverVersion);
			}
		}

		[Fact]
		public void Flag_files_turn_it_on_and_off()
		{
			using (var debug = Switch(false))
			{
				debug.Start();
				Assert.False(debug.isOn);

				File.WriteAllText(assemblyFlag, "");
				WaitFor(() => debug.isOn);
				Assert.Equal(new[] { true }, changes);
				Assert.Contains("Twinkly - 5.0.0: debug switch is on", console.ToString());

				File.WriteAllText(debugFlag, "");
				// Either flag keeps it on, so removing only the assembly flag must not turn it
				// off; the pauses give the switch time to see each file change.
				Thread.Sleep(2500);
				File.Delete(assemblyFlag);
				Thread.Sleep(2500);
				Assert.True(debug.isOn);

				File.Delete(debugFlag);
				WaitFor(() => !debug.isOn);
				Assert.Equal(new[] { true, false }, changes);
				Assert.Contains("Twinkly - 5.0.0: debug switch is off", console.ToString());
				debug.Log("logged while off");
				Assert.DoesNotContain("logged while off", console.ToString());
			}
		}

		[Fact]
		public void The_alsoOn_gate_is_read_at_start_and_every_30_seconds_and_a_throwing_gate_is_off()
		{
			using (var debug = Switch(false, () => true))
			{
				debug.Start();
				Assert.True(debug.isOn);
			}
			var throwing = true;
			using (var debug = Switch(false, () => throwing ? throw new InvalidOperationException("gate") : true))
			{
				debug.Start();
				Assert.False(debug.isOn);
				Assert.Equal(new[] { "Exception during alsoOn: gate" }, exceptions);

				throwing = false;
				// The gate is re-read every 30 s, so at 25 s it is still off, and the 10 s wait
				// after that covers the read at 30 s.
				Thread.Sleep(25000);
				Assert.False(debug.isOn);
				WaitFor(() => debug.isOn);
			}
		}

		[Fact]
		public void After_dispose_nothing_changes_or_logs()
		{
			var debug = Switch(true);
			debug.Start();
			debug.Dispose();

			File.WriteAllText(debugFlag, "");
			// After Dispose a new flag file must neither fire onChanged nor enable logging.
			Thread.Sleep(2500);
			debug.Log("after dispose");

			Assert.Empty(changes);
			Assert.DoesNotContain("after dispose", console.ToString());
		}
	}
}
