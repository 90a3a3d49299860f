/*
 * Pairs the given id and secret with the fixed desktop OAuth redirect page to form the client
 * application record.
 */
using System;

namespace CALBELIX.API.OneDrive
{

	public sealed class DesktopApplication
	{
		public DesktopApplication( string id, string secret )
		{
			client = new ClientApplication( id, secret, GetCallbackWebPage() );
		}

		Uri GetCallbackWebPage()
		{
			return new Uri( "https://login.live.com/oauth20_desktop.srf" );
		}

		public ClientApplication client { get; private set; }
	}

}
