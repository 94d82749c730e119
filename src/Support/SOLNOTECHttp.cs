using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// HTTP requests to one base URL. No exception leaves a call: a request that gets no
	/// reply says why in NoAnswerReason.
	/// </summary>
	public class SOLNOTECHttp : IDisposable
	{
		// debug events
		public Action<String>				onConsole;
		public Action<String, Exception>	onException;

		// outcome of the last request
		public Boolean Answered { get; private set; }
		public Int32 Status { get; private set; }
		public Boolean Succeeded { get { return Answered && Status >= 200 && Status < 300; } }
		public String NoAnswerReason { get; private set; } = String.Empty;

		// client options
		private readonly Boolean _FollowRedirects;
		private readonly Boolean _KeepAlive;

		// linked client, its base URL and default content type
		private HttpClient _Client;
		private Uri _BaseUrl;
		private String _ContentType;
		private String _LinkError = "not linked";

		// headers sent with every request
		private readonly Dictionary<String, String> _Headers = new Dictionary<String, String>();

		/// <summary>
		/// HTTP client that follows redirects or not, and keeps the connection alive or not
		/// </summary>
		public SOLNOTECHttp(Boolean followRedirects, Boolean keepAlive)
		{
			_FollowRedirects = followRedirects;
			_KeepAlive = keepAlive;
		}

		/// <summary>
		/// Links to the base URL with a timeout and a default content type
		/// </summary>
		public void Link(String baseUrl, Int32 timeoutSeconds, String contentType)
		{
			onConsole?.Invoke($"SOLNOTECHttp: Link({baseUrl}, {timeoutSeconds}, {contentType})");

			_Client?.Dispose();
			_Client = null;
			if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out _BaseUrl) || (_BaseUrl.Scheme != Uri.UriSchemeHttp && _BaseUrl.Scheme != Uri.UriSchemeHttps))
			{
				_LinkError = "bad base URL: " + baseUrl;
				return;
			}
			if (!MediaTypeHeaderValue.TryParse(contentType, out _))
			{
				_LinkError = "bad content type: " + contentType;
				return;
			}
			_ContentType = contentType;
			_Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = _FollowRedirects }) { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
		}

		/// <summary>
		/// Adds a header to every request, an empty value takes it off
		/// </summary>
		public void AddDefaultHeader(String name, String value)
		{
			onConsole?.Invoke($"SOLNOTECHttp: AddDefaultHeader({name})");

			lock (_Headers)
			{
				if (String.IsNullOrEmpty(value))
				{
					_Headers.Remove(name);
				}
				else
				{
					_Headers[name] = value;
				}
			}
		}

		/// <summary>
		/// GET, tried up to tries times until a reply comes; the body, null without a reply
		/// </summary>
		public String getString(String url, Int32 tries)
		{
			onConsole?.Invoke($"SOLNOTECHttp: getString({url})");

			var body = Request(HttpMethod.Get, url, null, null, null);
			for (var i = 1; i < tries && !Answered; i++)
			{
				body = Request(HttpMethod.Get, url, null, null, null);
			}
			return body;
		}

		/// <summary>
		/// POST of content with extra headers; the body, null without a reply
		/// </summary>
		public String postString(String url, String content, IDictionary<String, String> headers, String contentType)
		{
			onConsole?.Invoke($"SOLNOTECHttp: postString({url})");

			return Request(HttpMethod.Post, url, content, headers, contentType);
		}

		// one request, its outcome kept in Answered, Status and NoAnswerReason
		private String Request(HttpMethod method, String url, String content, IDictionary<String, String> headers, String contentType)
		{
			Answered = false;
			Status = 0;
			NoAnswerReason = String.Empty;
			var client = _Client;
			if (client == null)
			{
				NoAnswerReason = _LinkError;
				return null;
			}
			try
			{
				using (var request = new HttpRequestMessage(method, new Uri(_BaseUrl, url)))
				{
					request.Headers.ConnectionClose = !_KeepAlive;
					lock (_Headers)
					{
						foreach (var header in _Headers)
						{
							request.Headers.TryAddWithoutValidation(header.Key, header.Value);
						}
					}
					foreach (var header in headers ?? new Dictionary<String, String>())
					{
						request.Headers.TryAddWithoutValidation(header.Key, header.Value);
					}
					if (content != null)
					{
						request.Content = new StringContent(content, Encoding.UTF8);
						request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType ?? _ContentType);
					}
					using (var response = client.Send(request))
					{
						var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
						Status = (Int32)response.StatusCode;
						Answered = true;
						return body;
					}
				}
			}
			catch (Exception ex)
			{
				NoAnswerReason = ex.Message;
				// A request that fails to connect or times out is no answer, anything else is reported too.
				if (!(ex is HttpRequestException || ex is TaskCanceledException))
				{
					onException?.Invoke("SOLNOTECHttp: " + method + " " + url, ex);
				}
				return null;
			}
		}

		// clean disposal
		public void Dispose()
		{
			_Client?.Dispose();
			_Client = null;
			_LinkError = "disposed";
		}
	}
}
