// Stand-in for the Crestron control system's console (Crestron.SimplSharp.CrestronConsole).
// There is no control system here: lines go to standard output, and a command is answered by
// the handler that the hosting program or a test sets.
using System;

namespace Crestron.SimplSharp
{
	public static class CrestronConsole
	{
		// the control system's part: answers a console command, null when it fails
		public static Func<String, String> commandHandler;

		// writes the line to standard output
		public static void PrintLine(String message)
		{
			Console.WriteLine(message);
		}

		// sends a command to the control system console, false with an empty response when unanswered
		public static Boolean SendControlSystemCommand(String command, ref String response)
		{
			var answer = commandHandler?.Invoke(command);
			response = answer ?? String.Empty;
			return answer != null;
		}
	}
}
