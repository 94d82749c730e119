/*
 * Checks the two helpers that the driver's polling and HTTP rest on. SOLNOTECPolling is driven
 * with a handler that fails and throws, to show that a failed poll is retried after retrySeconds
 * and that a thrown exception reaches onException. SOLNOTECHttp is pointed at a raw TCP listener
 * on loopback that answers twice in turn, to show how the base URL, the relative path and the
 * default headers form each request, and how Answered, Status and Succeeded are reported.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
	// The rules that the driver's polling and HTTP requests rest on.
	public class SupportTests
	{
		[Fact]
		public void Polling_retries_after_a_failure_and_reports_exceptions()
		{
			var polls = new ConcurrentQueue<Int64>();
			var exceptions = new ConcurrentQueue<String>();
			var clock = Stopwatch.StartNew();
			using (var polling = new SOLNOTECPolling { onException = (message, ex) => exceptions.Enqueue(ex.Message) })
			{
				polling.onTimedout = () =>
				{
					polls.Enqueue(clock.ElapsedMilliseconds);
					// Failed is called before the throw, so the next poll waits for the retry
					// delay rather than the normal interval.
					polling.Failed();
					throw new InvalidOperationException("poll " + polls.Count);
				};
				polling.Start(30);
				// PollNow starts the first poll at once instead of waiting out the interval.
				polling.PollNow();
				Assert.True(SpinWait.SpinUntil(() => exceptions.Count == 2, 15000));
			}
			Assert.Equal(2, polls.Count);
			// The 100 ms slack allows for timer jitter around the retry delay.
			Assert.True(polls.Last() - polls.First() >= SOLNOTECPolling.retrySeconds * 1000 - 100);
			Assert.Equal(new[] { "poll 1", "poll 2" }, exceptions);
		}

		[Fact]
		public async Task Http_answers_with_status_and_default_headers_or_says_why_not()
		{
			// Port 0 lets the system pick a free port; the server then answers exactly two
			// connections, with 200 and then 401.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			var requests = new List<String>();
			var server = Task.Run(() =>
			{
				foreach (var status in new[] { "200 OK", "401 Unauthorized" })
				{
					using (var client = listener.AcceptTcpClient())
					{
						var buffer = new Byte[4096];
						requests.Add(System.Text.Encoding.ASCII.GetString(buffer, 0, client.GetStream().Read(buffer, 0, buffer.Length)));
						var reply = System.Text.Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: 4\r\nConnection: close\r\n\r\nbody");
						client.GetStream().Write(reply, 0, reply.Length);
					}
				}
			});

			using (var http = new SOLNOTECHttp(false, true))
			{
				http.Link("not a url", 5, "application/json");
				// An unparseable base URL gives null with no request sent, and NoAnswerReason says
				// why.
				Assert.Null(http.getString("x", 1));
				Assert.False(http.Answered);
				Assert.Equal("bad base URL: not a url", http.NoAnswerReason);

				http.Link($"http://127.0.0.1:{port}/api/", 5, "application/json");
				http.AddDefaultHeader("X-Token", "secret");
				Assert.Equal("body", http.getString("gestalt", 1));
				Assert.True(http.Succeeded);
				// Setting an empty value removes the header, which is why the POST below carries
				// no X-Token.
				http.AddDefaultHeader("X-Token", "");
				Assert.Equal("body", http.postString("mode", "{}", null, "application/json"));
				Assert.True(http.Answered);
				// A 401 still counts as Answered and still returns the body, but Succeeded is
				// false.
				Assert.Equal(401, http.Status);
				Assert.False(http.Succeeded);
			}
			// The server task is awaited before the captured requests are read, so both requests
			// are in the list.
			await server;
			listener.Stop();

			Assert.StartsWith("GET /api/gestalt ", requests[0]);
			Assert.Contains("X-Token: secret", requests[0]);
			Assert.StartsWith("POST /api/mode ", requests[1]);
			Assert.DoesNotContain("X-Token", requests[1]);
		}
	}
}
