// Example: OneDriveExample.exe CLIENT_ID CLIENT_SECRET TOKEN_FILE METHOD [ARGUMENTS...]
// Calls Create, then the one IDesktopClient method named, as the COM host does, with the Live addresses sent to
// the stand-in at LIVE_SERVICE_URL.
namespace CALBELIX.Examples
{
	using System;
	using System.Linq;
	using CALBELIX.API.OneDrive.COM;
	using CALBELIX.Stubs;

	public static class Program
	{
		public static int Main(string[] args)
		{
			LiveRouting.Register();
			DesktopClient client = new DesktopClient();
			int result = client.Create(args[0], args[1], args[2]);
			Console.WriteLine("Create: 0x{0:X8}", result);
			return result != 0 ? result : Host.Call(client, typeof(IDesktopClient), args.Skip(3).ToArray());
		}
	}
}
