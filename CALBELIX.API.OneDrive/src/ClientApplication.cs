/*
 * Holds a registered client's id, secret and redirect page, set only at construction, which REST
 * uses for token requests, interactive sign-in and sign-out.
 */
namespace CALBELIX.API.OneDrive
{
	using System;
	
	public sealed class ClientApplication
	{
		public string id {get; private set;}
		public string secret {get; private set;}
		public Uri callback_webpage {get; private set;}
		
		public ClientApplication(string id, string secret, Uri callback_webpage)
		{
			this.id                = id;
			this.secret            = secret;
			this.callback_webpage  = callback_webpage;
		}
	}
}
