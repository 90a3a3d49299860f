// Example: AmazonS3Example.exe BUCKET ACCESS_KEY_ID SECRET_ACCESS_KEY METHOD [ARGUMENTS...]
// Calls Init, then the one IDesktopClient method named, as the COM host does.
namespace CALBELIX.Examples
{
	using System;
	using System.Linq;
	using CALBELIX.API.Amazon.S3.COM;

	public static class Program
	{
		public static int Main(string[] args)
		{
			DesktopClient client = new DesktopClient();
			int result = client.Init(args[0], args[1], args[2]);
			Console.WriteLine("Init: 0x{0:X8}", result);
			return result != 0 ? result : Host.Call(client, typeof(IDesktopClient), args.Skip(3).ToArray());
		}
	}
}
