// Stand-in for the Live service (REST v5.0 at apis.live.net, BITS uploads at cid-*.users.storage.live.com, OAuth at
// login.live.com), which is gone and can't be had: a small working replacement on this machine, written from what
// CALBELIX.API.OneDrive's REST and BITS send and read. It keeps one user's folders and files in memory: ids are
// "folder.U" (the root), "folder.U.B!n" and "file.U.B!n", where U is "0" + lower-case B, as ObjectID and ResourceID
// expect. Sign-in is a plain stand-in: the authorize page redirects with a code at once, and the token endpoint
// trades a code or a refresh token for a new token pair.
// Run: LiveService.exe [URL [CLIENT_ID TOKEN_FILE]]; with a token file it starts with a saved sign-in there.
namespace CALBELIX.Stubs
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Text;
	using System.Threading;
	using System.Web;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;

	public sealed class LiveService
	{
		public const string Bearer = "A1B2C3D4E5F60718";
		public static readonly string UserID = "0" + Bearer.ToLowerInvariant();
		public static readonly string RootID = "folder." + UserID;
		public const long QuotaBytes = 5L << 30;

		private sealed class Item
		{
			public string id, name, parent_id, type;
			public byte[] content;
			public DateTime created, updated;
		}

		private readonly object sync = new object();
		private readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
		private readonly Dictionary<string, string> codes = new Dictionary<string, string>();
		private readonly HashSet<string> access_tokens = new HashSet<string>();
		// Refresh token -> its client id and the access token issued with it, which is retired when the refresh
		// token is used.
		private readonly Dictionary<string, string[]> refresh_tokens = new Dictionary<string, string[]>();
		private readonly Dictionary<string, KeyValuePair<Item, MemoryStream>> sessions = new Dictionary<string, KeyValuePair<Item, MemoryStream>>();
		private readonly HttpListener listener = new HttpListener();
		private int serial = 100;

		public LiveService(string url)
		{
			DateTime now = DateTime.UtcNow;
			items.Add(RootID, new Item { id = RootID, name = "SkyDrive", type = "folder", created = now, updated = now });
			listener.Prefixes.Add(url);
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public static void Main(string[] args)
		{
			LiveService service = new LiveService(args.Length > 0 ? args[0] : "http://127.0.0.1:8090/");
			if (args.Length > 2) service.WriteTokenFile(args[1], args[2]);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Signs the user in for the client without a dialog: writes the token response, as DesktopClient saves it.
		/// </summary>
		public void WriteTokenFile(string client_id, string path)
		{
			lock (sync) File.WriteAllText(path, IssueTokens(client_id, null), Encoding.ASCII);
		}

		private void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try { context = listener.GetContext(); }
				catch (Exception) { return; }

				try
				{
					lock (sync) Handle(context.Request, context.Response);
				}
				catch (Exception failure)
				{
					Reply(context.Response, 500, Error("server_error", failure.Message));
				}
			}
		}

		private void Handle(HttpListenerRequest request, HttpListenerResponse response)
		{
			// The path as sent: Mono's Url unescapes it, so "%23" in a name would end the path there.
			string path = request.RawUrl.Split('?')[0];
			NameValueCollection query = request.QueryString;

			if (path == "/oauth20_authorize.srf")
			{
				string code = NewToken();
				codes.Add(code, query["client_id"]);
				// The redirect carries only the code: a state parameter sent to the authorize page
				// is not passed back, though OAuth 2.0 requires it to be when the client sends
				// one, and redirect_uri is used as given without a check.
				response.Redirect(query["redirect_uri"] + "?code=" + code);
				response.Close();
				return;
			}
			if (path == "/oauth20_token.srf")
			{
				NameValueCollection form = HttpUtility.ParseQueryString(ReadText(request));
				bool refresh = form["grant_type"] == "refresh_token";
				string grant = (refresh ? form["refresh_token"] : form["code"]) ?? "";
				string client_id = null;
				string[] issued;
				if (refresh && refresh_tokens.TryGetValue(grant, out issued)) client_id = issued[0];
				if (!refresh && codes.TryGetValue(grant, out client_id)) codes.Remove(grant);
				// Only the client id is matched, so client_secret and redirect_uri go unchecked,
				// and the error body has the REST shape of an error object with code and message,
				// not the OAuth 2.0 shape of an error string with error_description.
				if (client_id == null || client_id != form["client_id"]) Reply(response, 400, Error("invalid_grant", "The grant is not valid."));
				else Reply(response, 200, IssueTokens(client_id, refresh ? grant : null));
				return;
			}
			if (path == "/oauth20_logout.srf")
			{
				Reply(response, 200, "");
				return;
			}

			string token = query["access_token"] ?? (request.Headers["Authorization"] ?? "").Split(' ').Last();
			if (!access_tokens.Contains(token))
			{
				Reply(response, 401, Error("request_token_invalid", "The access token isn't valid."));
				return;
			}

			if (request.HttpMethod == "POST" && request.Headers["X-Http-Method-Override"] == "BITS_POST")
			{
				HandleBITS(request, response, path);
				return;
			}

			// /v5.0/{id}[/files[/{name}] | /content | /skydrive[/quota]]
			string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(Uri.UnescapeDataString).ToArray();
			string id = parts.Length > 0 && parts[0] == "me" ? UserID : parts.FirstOrDefault();
			string what = string.Join("/", parts.Skip(1));

			if (id == UserID && what == "" && request.HttpMethod == "GET")
			{
				Reply(response, 200, JsonConvert.SerializeObject(new { id = UserID, name = "Test User", first_name = "Test", last_name = "User", locale = "en_US" }));
				return;
			}
			if (id == UserID && what.StartsWith("skydrive"))
			{
				long used = items.Values.Where(item => item.content != null).Sum(item => (long)item.content.Length);
				Reply(response, 200, what == "skydrive/quota"
					? JsonConvert.SerializeObject(new { quota = QuotaBytes, available = QuotaBytes - used })
					: Properties(items[RootID]));
				return;
			}

			Item target;
			if (id == null || !items.TryGetValue(id, out target))
			{
				Reply(response, 404, Error("resource_not_found", "The resource could not be found."));
				return;
			}

			if (request.HttpMethod == "GET" && what == "")
			{
				Reply(response, 200, Properties(target));
			}
			else if (request.HttpMethod == "GET" && what == "files")
			{
				IEnumerable<string> children = items.Values.Where(item => item.parent_id == target.id).Select(Properties);
				Reply(response, 200, "{\"data\":[" + string.Join(",", children) + "]}");
			}
			else if (request.HttpMethod == "GET" && what == "content" && target.content != null)
			{
				response.ContentType = "application/octet-stream";
				response.ContentLength64 = target.content.Length;
				response.OutputStream.Write(target.content, 0, target.content.Length);
				response.Close();
			}
			else if (request.HttpMethod == "POST" && what == "" && target.type == "folder")
			{
				JObject body = JObject.Parse(ReadText(request));
				Item folder = Add(target.id, "folder", (string)body["name"], null);
				Reply(response, 201, Properties(folder));
			}
			else if (request.HttpMethod == "POST" && what == "files" && target.type == "folder")
			{
				string name;
				byte[] content = ReadMultipartFile(request, out name);
				Reply(response, 201, Uploaded(Add(target.id, "file", name, content)));
			}
			else if (request.HttpMethod == "PUT" && parts.Length == 3 && parts[1] == "files" && target.type == "folder")
			{
				Reply(response, 201, Uploaded(Add(target.id, "file", parts[2], ReadBytes(request))));
			}
			else if (request.HttpMethod == "DELETE" && what == "" && target.id != RootID)
			{
				Remove(target);
				Reply(response, 204, "");
			}
			else
			{
				Reply(response, 400, Error("request_url_invalid", "The URL isn't valid."));
			}
		}

		/// <summary>
		/// BITS upload at /users/0x{user}/LiveFolders/{name} (into the root) or /items/{B!n}/{name} (into a folder).
		/// </summary>
		private void HandleBITS(HttpListenerRequest request, HttpListenerResponse response, string path)
		{
			string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
			string parent_id = parts[0] == "items" ? "folder." + UserID + "." + parts[1] : RootID;
			string session_id = request.Headers["BITS-Session-Id"];
			KeyValuePair<Item, MemoryStream> session;
			string packet = request.Headers["BITS-Packet-Type"];

			response.Headers["BITS-Packet-Type"] = "Ack";
			if (packet == "Create-Session")
			{
				if (!items.ContainsKey(parent_id)) { Reply(response, 404, ""); return; }
				session_id = NewToken();
				sessions.Add(session_id, new KeyValuePair<Item, MemoryStream>(new Item { parent_id = parent_id, name = parts.Last() }, new MemoryStream()));
				response.Headers["BITS-Protocol"] = request.Headers["BITS-Supported-Protocols"];
				response.Headers["BITS-Session-Id"] = session_id;
				Reply(response, 201, "");
			}
			else if (session_id == null || !sessions.TryGetValue(session_id, out session))
			{
				Reply(response, 400, "");
			}
			else if (packet == "Fragment")
			{
				// Content-Range: bytes first-last/total
				string[] range = request.Headers["Content-Range"].Split(' ', '-', '/');
				session.Value.Position = long.Parse(range[1]);
				request.InputStream.CopyTo(session.Value);
				response.Headers["BITS-Received-Content-Range"] = session.Value.Length.ToString();
				Reply(response, 200, "");
			}
			else if (packet == "Close-Session")
			{
				sessions.Remove(session_id);
				Item file = Add(session.Key.parent_id, "file", session.Key.name, session.Value.ToArray());
				response.Headers["X-Resource-Id"] = file.id.Substring(file.id.LastIndexOf('.') + 1);
				Reply(response, 200, "");
			}
			else
			{
				sessions.Remove(session_id);
				Reply(response, 200, "");
			}
		}

		private string IssueTokens(string client_id, string used_refresh_token)
		{
			if (used_refresh_token != null)
			{
				access_tokens.Remove(refresh_tokens[used_refresh_token][1]);
				refresh_tokens.Remove(used_refresh_token);
			}
			// Access tokens never lapse here, though the reply says expires_in 3600; one is
			// retired only when its refresh token is traded, whereas under OAuth 2.0 a token stops
			// working once that time has passed.
			string access_token = NewToken(), refresh_token = NewToken();
			access_tokens.Add(access_token);
			refresh_tokens.Add(refresh_token, new[] { client_id, access_token });
			return JsonConvert.SerializeObject(new
			{
				token_type = "bearer", expires_in = 3600, scope = "wl.signin wl.skydrive_update wl.offline_access",
				access_token, refresh_token, user_id = UserID
			});
		}

		private Item Add(string parent_id, string type, string name, byte[] content)
		{
			// An upload of a name that the folder holds replaces that file.
			Item same = items.Values.FirstOrDefault(item => item.parent_id == parent_id && item.name == name);
			if (same != null) Remove(same);

			DateTime now = DateTime.UtcNow;
			string id = string.Format("{0}.{1}.{2}!{3}", type, UserID, Bearer, ++serial);
			Item added = new Item { id = id, name = name, parent_id = parent_id, type = type, content = content, created = now, updated = now };
			items.Add(id, added);
			items[parent_id].updated = now;
			return added;
		}

		private void Remove(Item item)
		{
			foreach (Item child in items.Values.Where(child => child.parent_id == item.id).ToList()) Remove(child);
			items.Remove(item.id);
		}

		private static string Properties(Item item)
		{
			const string format = "yyyy-MM-dd'T'HH:mm:ss'+0000'";
			return JsonConvert.SerializeObject(new
			{
				item.id, item.name, item.parent_id, item.type,
				size = item.content == null ? 0 : item.content.Length,
				source = item.content == null ? null : Source(item),
				created_time = item.created.ToString(format), updated_time = item.updated.ToString(format)
			});
		}

		private static string Uploaded(Item file)
		{
			return JsonConvert.SerializeObject(new { file.id, file.name, source = Source(file) });
		}

		private static string Source(Item file)
		{
			return "https://apis.live.net/v5.0/" + file.id + "/content";
		}

		private static byte[] ReadMultipartFile(HttpListenerRequest request, out string name)
		{
			string boundary = request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9);
			byte[] body = ReadBytes(request);
			string head = Encoding.UTF8.GetString(body, 0, Math.Min(body.Length, 1024));
			int start = Encoding.UTF8.GetByteCount(head.Substring(0, head.IndexOf("\r\n\r\n") + 4));
			name = head.Split(new[] { "filename=\"" }, StringSplitOptions.None)[1].Split('"')[0];
			// The part ends before the closing "\r\n--boundary--\r\n".
			int end = body.Length - Encoding.UTF8.GetByteCount("\r\n--" + boundary + "--\r\n");
			byte[] content = new byte[end - start];
			Buffer.BlockCopy(body, start, content, 0, content.Length);
			return content;
		}

		private static byte[] ReadBytes(HttpListenerRequest request)
		{
			MemoryStream body = new MemoryStream();
			request.InputStream.CopyTo(body);
			return body.ToArray();
		}

		private static string ReadText(HttpListenerRequest request)
		{
			return Encoding.UTF8.GetString(ReadBytes(request));
		}

		private static string NewToken()
		{
			return Guid.NewGuid().ToString("N");
		}

		private static string Error(string code, string message)
		{
			return JsonConvert.SerializeObject(new { error = new { code, message } });
		}

		private static void Reply(HttpListenerResponse response, int status, string json)
		{
			byte[] body = Encoding.UTF8.GetBytes(json);
			response.StatusCode = status;
			if (body.Length > 0) response.ContentType = "application/json; charset=UTF-8";
			response.ContentLength64 = body.Length;
			response.OutputStream.Write(body, 0, body.Length);
			response.Close();
		}
	}
}
