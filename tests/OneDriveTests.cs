/*
 * Tests drive the COM DesktopClient the way its host calls it, against a Live service started in
 * this process on a loopback port. One static service is shared by every test, while each test
 * instance gets its own temporary folder, a token file written by the service, and a client
 * created from that file. The helper methods wrap the client's out-parameter calls, assert that
 * each returns 0, and hand back the value. The tests cover sign-in state, refreshing a stale
 * token, quota, folders, files at several sizes, the sign-in dialog's handling of the redirect,
 * and trading an authorization code for a token.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using CALBELIX.API.OneDrive;
using CALBELIX.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;
using DesktopClient = CALBELIX.API.OneDrive.COM.DesktopClient;

// Through the COM DesktopClient as the host calls it, against the Live service stand-in in this process.
public class OneDriveTests : IDisposable
{
	const string ClientID = "000000004C0FFEE0";
	/// <summary>
	/// A static initializer runs once for the type, so every test talks to the same service and
	/// sees the items other tests have left there.
	/// </summary>
	static readonly LiveService service = StartService();
	readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
	readonly string token_file;
	readonly DesktopClient client = new DesktopClient();

	static LiveService StartService()
	{
		// Port 0 lets the system choose a free port; the probe is stopped at once so that the
		// service can take that port in the URL.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
		probe.Stop();
		LiveRouting.Register(url);
		return new LiveService(url);
	}

	public OneDriveTests()
	{
		token_file = Path.Combine(folder, "token.json");
		// The token file is written before Create, so the shared client starts signed in.
		service.WriteTokenFile(ClientID, token_file);
		Assert.Equal(0, client.Create(ClientID, "secret", token_file));
	}

	public void Dispose()
	{
		// Recursive delete removes the token file, uploaded copies and downloads together.
		Directory.Delete(folder, true);
	}

	bool IsSignedIn(DesktopClient signed_in)
	{
		bool result;
		Assert.Equal(0, signed_in.IsSignedIn(out result));
		return result;
	}

	string CreateFolder(string parent_id, string name)
	{
		string id;
		Assert.Equal(0, client.CreateFolder(parent_id, name, out id));
		return id;
	}

	string[] Listing(string folder_id, bool folders)
	{
		string[] folder_ids, file_ids;
		Assert.Equal(0, client.GetListing(folder_id, out folder_ids, out file_ids));
		// One GetListing call fills both arrays, and the flag picks which one to return.
		return folders ? folder_ids : file_ids;
	}

	string Upload(string folder_id, byte[] content, string name = "data.bin")
	{
		// Each upload first writes the bytes to a local file in the test folder under the given
		// name, so a later upload with the same name overwrites it.
		string path = Path.Combine(folder, name), id;
		File.WriteAllBytes(path, content);
		Assert.Equal(0, client.UploadFile(path, folder_id, out id));
		return id;
	}

	[Fact]
	public void CreateWithoutATokenFileIsSignedOut()
	{
		DesktopClient signed_out = new DesktopClient();
		Assert.Equal(0, signed_out.Create(ClientID, "secret", Path.Combine(folder, "none.json")));
		Assert.False(IsSignedIn(signed_out));
	}

	[Fact]
	public void SignedInUserIDAndName()
	{
		string id, name;
		Assert.Equal(0, client.GetSignedInUserID(out id));
		Assert.Equal(0, client.GetUserName(out name));
		Assert.Equal(LiveService.UserID, id);
		Assert.Equal("Test User", name);
	}

	/// <summary>
	/// The stale token is written to the file before a fresh client is created, so that new client
	/// starts from the altered token while the shared client is left unchanged.
	/// </summary>
	DesktopClient WithStaleAccessToken(string refresh_token = null)
	{
		JObject token = JObject.Parse(File.ReadAllText(token_file));
		token["access_token"] = "stale";
		if (refresh_token != null) token["refresh_token"] = refresh_token;
		File.WriteAllText(token_file, token.ToString());
		DesktopClient stale = new DesktopClient();
		Assert.Equal(0, stale.Create(ClientID, "secret", token_file));
		return stale;
	}

	[Fact]
	public void IsSignedInWithAStaleAccessTokenRefreshesRetriesAndSavesTheNewToken()
	{
		Assert.True(IsSignedIn(WithStaleAccessToken()));

		// The file is read again to show that the refreshed token was saved and that the service
		// accepts it.
		string saved = (string)JObject.Parse(File.ReadAllText(token_file))["access_token"];
		Assert.NotEqual("stale", saved);
		Assert.Equal(LiveService.UserID, REST.GetUserProperties("me", saved).id);
	}

	// The token endpoint rejects a revoked refresh token with 400 (invalid_grant): the session has lapsed.
	[Fact]
	public void IsSignedInWithAStaleAccessTokenAndARevokedRefreshTokenIsFalse()
	{
		Assert.False(IsSignedIn(WithStaleAccessToken("revoked")));
	}

	[Fact]
	public void SignOutDeletesTheTokenFile()
	{
		Assert.Equal(0, client.SignOut());
		Assert.False(File.Exists(token_file));
		Assert.False(IsSignedIn(client));
	}

	[Fact]
	public void QuotaTotalAndUnused()
	{
		long total, unused_before, unused_after;
		// Unused space is read before and after the upload and the two readings are subtracted, so
		// files left by other tests do not change the result: a 1000-byte upload must lower it by
		// exactly 1000.
		Assert.Equal(0, client.GetUnusedStorageSpace(LiveService.UserID, out unused_before));
		Upload(LiveService.RootID, new byte[1000], "quota.bin");

		Assert.Equal(0, client.GetAvailableStorageSpace(LiveService.UserID, out total));
		Assert.Equal(0, client.GetUnusedStorageSpace(LiveService.UserID, out unused_after));

		Assert.Equal(LiveService.QuotaBytes, total);
		Assert.Equal(1000, unused_before - unused_after);
	}

	[Fact]
	public void RootFolderID()
	{
		string id;
		Assert.Equal(0, client.GetOneDriveRootFolderID(LiveService.UserID, out id));
		Assert.Equal(LiveService.RootID, id);
	}

	[Fact]
	public void CreateFolderIsListedWithItsNameAndDate()
	{
		string parent = CreateFolder(LiveService.RootID, "Parent");
		// The quotes and backslash in the name check that it comes back from GetFolderName
		// unchanged.
		string id = CreateFolder(parent, "Documents \"2026\" \\ A");
		string name;
		DateTime modified;

		Assert.Equal(new[] { id }, Listing(parent, true));
		Assert.Equal(0, client.GetFolderName(id, out name));
		Assert.Equal(0, client.GetFolderDateModified(id, out modified));

		Assert.Equal("Documents \"2026\" \\ A", name);
		// The date is checked only to lie within a minute of the local clock, which allows for
		// delay without needing an exact time.
		Assert.InRange(modified, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
	}

	[Fact]
	public void RemoveFolderAndRemoveFile()
	{
		string parent = CreateFolder(LiveService.RootID, "Parent");
		string removed = CreateFolder(parent, "Removed");
		string file = Upload(parent, new byte[] { 1, 2, 3 });

		Assert.Equal(0, client.RemoveFolder(removed));
		Assert.Equal(0, client.RemoveFile(file));

		Assert.Empty(Listing(parent, true));
		Assert.Empty(Listing(parent, false));
	}

	[Fact]
	public void RemoveFolderWithAMalformedIdGivesAnErrorCode()
	{
		// The unchecked cast turns the unsigned hex constant into the signed int that the COM
		// method returns.
		Assert.Equal(unchecked((int)0x80070057), client.RemoveFolder("malformed"));
	}

	// Under 8 MiB one PUT, under 64 MiB a multipart POST, else BITS fragments (into the root or a folder); a name
	// in the address keeps its "#" and "%".
	[Theory]
	[InlineData(1000, true, "data.bin")]
	[InlineData(8 << 20, false, "data.bin")]
	[InlineData(64 << 20, false, "data.bin")]
	[InlineData((64 << 20) + 1000, true, "data.bin")]
	[InlineData(1000, false, "notes #1 (100%).bin")]
	[InlineData((64 << 20) + 1000, false, "notes #1 (100%).bin")]
	[InlineData((64 << 20) + 1000, true, "notes #1 (100%).bin")]
	public void UploadThenDownloadWithTheFilesProperties(int size, bool into_folder, string file_name)
	{
		// The sizes sit at 1000 bytes, at exactly 8 MiB and 64 MiB, and 1000 bytes past 64 MiB, so
		// each bound is tested on both sides.
		byte[] content = new byte[size];
		// Seeding Random with the size makes the content the same on every run.
		new Random(size).NextBytes(content);
		string parent = into_folder ? CreateFolder(LiveService.RootID, "Parent") : LiveService.RootID;
		string id = Upload(parent, content, file_name);
		string downloaded = Path.Combine(folder, "downloaded.bin"), name;
		long file_size;
		DateTime modified;

		Assert.Equal(0, client.DownloadFile(id, downloaded));
		Assert.Equal(0, client.GetFileName(id, out name));
		Assert.Equal(0, client.GetFileSize(id, out file_size));
		Assert.Equal(0, client.GetFileDateModified(id, out modified));

		Assert.True(content.SequenceEqual(File.ReadAllBytes(downloaded)));
		Assert.Equal(file_name, name);
		Assert.Equal(size, file_size);
		Assert.InRange(modified, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
		Assert.Contains(id, Listing(parent, false));
	}

	// Mono's WebBrowser loads no page here, so the dialog's browser is told that the redirect page has loaded.
	[Theory]
	[InlineData("https://login.live.com/oauth20_desktop.srf?code=M123&lc=1033", DialogResult.Yes, "M123")]
	[InlineData("https://login.live.com/oauth20_desktop.srf?error=access_denied&lc=1033", DialogResult.No, null)]
	[InlineData("https://login.live.com/oauth20_desktop.srf?error=server_error", DialogResult.Abort, null)]
	public void SignInDialogReadsTheRedirect(string redirect, DialogResult result, string code)
	{
		// The dialog type is found by name in REST's assembly and built with the authorize URI.
		Type type = typeof(REST).Assembly.GetType("CALBELIX.API.OneDrive.SignInDialog");
		using (Form dialog = (Form)Activator.CreateInstance(type, new Uri("https://login.live.com/oauth20_authorize.srf")))
		{
			object browser = type.GetField("WebBrowser", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
			// OnDocumentCompleted is called directly with the redirect URI. Tracing the cases:
			// code=M123 gives Yes and the code "M123", error=access_denied gives No, and any other
			// error gives Abort, both with no code.
			typeof(WebBrowser).GetMethod("OnDocumentCompleted", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(browser, new object[] { new WebBrowserDocumentCompletedEventArgs(new Uri(redirect)) });

			Assert.Equal(result, dialog.DialogResult);
			Assert.Equal(code, type.GetProperty("authorization_code").GetValue(dialog));
		}
	}

	[Fact]
	public void TheCodeFromTheAuthorizePageIsTradedForAToken()
	{
		ClientApplication application = new DesktopApplication(ClientID, "secret").client;
		HttpWebRequest authorize = (HttpWebRequest)WebRequest.Create("https://login.live.com/oauth20_authorize.srf?client_id="
			+ ClientID + "&scope=wl.signin&response_type=code&redirect_uri=" + application.callback_webpage);
		// With redirects off, the Location header of the redirect can be read rather than
		// followed.
		authorize.AllowAutoRedirect = false;
		string location;
		using (WebResponse response = authorize.GetResponse()) location = response.Headers["Location"];
		Assert.StartsWith(application.callback_webpage + "?code=", location);

		// Split('=')[1] takes the text between the first and second '=', which for "?code=X" is X.
		AccessToken token = REST.RequestAccessToken(application, location.Split('=')[1]);

		Assert.Equal(LiveService.UserID, REST.GetUserProperties("me", token.access_token).id);
	}
}
