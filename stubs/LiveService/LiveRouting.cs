// Part of the Live service stand-in: the product's code names the fixed Live addresses, which are gone. The
// program that plays the host (an example or the tests) calls Register, and every WebRequest or WebClient
// request to those addresses then goes to the stand-in's http address instead (setting: LIVE_SERVICE_URL).
namespace CALBELIX.Stubs
{
	using System;
	using System.Net;

	public sealed class LiveRouting : IWebRequestCreate
	{
		private readonly Uri service;

		private LiveRouting(Uri service)
		{
			this.service = service;
		}

		public static void Register()
		{
			Register(Environment.GetEnvironmentVariable("LIVE_SERVICE_URL"));
		}

		public static void Register(string service_url)
		{
			LiveRouting routing = new LiveRouting(new Uri(service_url));
			foreach (string prefix in new[] { "https://apis.live.net/", "https://login.live.com/", "https://cid-" })
			{
				WebRequest.RegisterPrefix(prefix, routing);
			}
		}

		public WebRequest Create(Uri uri)
		{
			return WebRequest.CreateHttp(new Uri(service, uri.PathAndQuery));
		}
	}
}
