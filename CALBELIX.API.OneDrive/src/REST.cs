/*
 * Wraps the Live Connect REST API and the login service: it reads file, folder, user and quota
 * metadata, creates and deletes items, downloads and uploads files, and gets, refreshes and signs
 * out of OAuth tokens. Metadata calls put an id into a path pattern, append the access token as a
 * query parameter and deserialize the JSON reply through DeserializeResponse. Token calls post
 * form-encoded bodies to the token endpoint, and the interactive call gets an authorization code
 * from a sign-in dialog. Uploads choose between a single PUT and a streamed multipart POST
 * according to the file size.
 */
namespace CALBELIX.API.OneDrive
{
	using System;
	using System.Net;
	using System.IO;
	using System.Text;
	using System.Web;
	using System.Collections.Generic;
	
	#region HTTP Web Requests

	public sealed class REST
	{
		private static string APIGetRequest(string object_format, string object_id, string access_token)
		{
			string object_path = FormatObjectPath(object_format, object_id);
			Uri request_uri = GetRequestURI(object_path, access_token);
			
			using (WebClient client = SetupRequest())
			{
				return client.DownloadString(request_uri);
			}
		}

		private static string FormatObjectPath(string object_format, string object_id)
		{
			return string.Format(object_format, object_id);
		}

		/// <summary>
		/// object_path goes into the path and access_token into the query with no escaping here, so
		/// callers pass paths that are already valid in a URI.
		/// </summary>
		private static Uri GetRequestURI(string object_path, string access_token)
		{
			string object_request_format = GetAPIRequestFormat();
			string object_request = String.Format(object_request_format, object_path, access_token);
			return new Uri(object_request);
		}
		
		private static string GetAPIRequestFormat()
		{
			const string uri_format = @"https://apis.live.net/v5.0/{0}?access_token=";
			
			return uri_format + "{1}";
		}

		/// <summary>
		/// Sends DELETE to the API path; the reply is only disposed, and an error status comes out
		/// as the WebException thrown by GetResponse.
		/// </summary>
		private static void APIDeleteRequest(string object_format, string object_id, string access_token)
		{
			string object_path = FormatObjectPath(object_format, object_id);
			Uri request_uri = GetRequestURI(object_path, access_token);
			HttpWebRequest request = WebRequest.Create(request_uri) as HttpWebRequest;
			request.Method = GetDeleteRequestMethod();
			
			using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
			{
				// No action.
			}
		}
		
		private static string GetDeleteRequestMethod()
		{
			return "DELETE";
		}
		
		/// <summary>
		/// Creates a folder under parent_id by posting a JSON body with a bearer header, and
		/// returns the new folder's properties parsed from the reply.
		/// </summary>
		public static FolderProperties CreateFolder(string parent_id, string name, string description, string access_token)
		{
			using (WebClient client = SetupCreateFolderRequest(access_token))
			{
				string uri = GetCreateFolderWebServiceURLFormat();
				Uri post_request = new Uri(string.Format(uri, parent_id));
				
				string format = GetCreateFolderRequestBodyFormat();
				// name and description are escaped as JSON string contents; a null gives "".
				string data = string.Format(format, HttpUtility.JavaScriptStringEncode(name), HttpUtility.JavaScriptStringEncode(description));
				
				string method = GetCreateFolderRequestMethod();
				string response = client.UploadString(post_request, method, data);
				
				return DeserializeResponse<FolderProperties>(response);
			}
		}
		
		private static string GetCreateFolderWebServiceURLFormat()
		{
			return "https://apis.live.net/v5.0/{0}";
		}
		
		private static string GetCreateFolderRequestBodyFormat()
		{
			// Doubled braces become literal braces, so the formatted body reads
			// {"name":"...","description":"..."}.
			return "{{\"name\":\"{0}\",\"description\":\"{1}\"}}";
		}
		
		private static string GetCreateFolderRequestMethod()
		{
			return "POST";
		}
		
		private static WebClient SetupCreateFolderRequest(string access_token)
		{
			WebClient client = SetupRequest();
			client.Headers.Add(HttpRequestHeader.Authorization, GetCreateFolderAuthorizationHeaderValue(access_token));
			client.Headers.Add(HttpRequestHeader.ContentType, GetCreateFolderContentTypeHeaderValue());
			return client;
		}
		
		private static string GetCreateFolderAuthorizationHeaderValue(string access_token)
		{
			return "bearer " + access_token;
		}
		
		private static string GetCreateFolderContentTypeHeaderValue()
		{
			return "application/json";
		}
		
		/// <summary>
		/// Streams the file's content endpoint into path, creating or overwriting the local file;
		/// the copy runs until Read returns 0, not until ContentLength bytes have arrived.
		/// </summary>
		public static void DownloadFile(string file_id, string path, string access_token)
		{
			string object_path = String.Format("{0}/content", file_id);
			Uri request_uri = GetRequestURI(object_path, access_token);
			HttpWebRequest request = SetupGetFileRequest(request_uri);
			
			using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
			{
				using (Stream response_stream = response.GetResponseStream())
				{
					using (FileStream local_stream = new FileStream(path, FileMode.Create, FileAccess.Write))
					{
						// The buffer is 16384 bytes, or the reported length if that is smaller; an
						// unknown length (-1) or 0 falls back to 16384, so the array is never
						// empty.
						long chunk_size = Math.Min(16384L, response.ContentLength);
						if (chunk_size <= 0)
						{
							chunk_size = 16384L;
						}
						byte[] data = new byte[chunk_size];
						
						int bytes_read = 0;
						while (0 < (bytes_read = response_stream.Read(data, 0, data.Length)))
						{
							local_stream.Write(data, 0, bytes_read);
						}
					}
				}
			}
		}
		
		private static HttpWebRequest SetupGetFileRequest(Uri address)
		{
			HttpWebRequest request = WebRequest.Create(address) as HttpWebRequest;
			request.Method = "GET";
			request.KeepAlive = false;
			// -1 is Timeout.Infinite, so a long download is not cut off by the default request
			// timeout.
			request.Timeout = -1;
			
			return request;
		}
		
		public static Listing GetListing(string folder_id, string access_token)
		{
			string response = APIGetRequest("{0}/files", folder_id, access_token);
			return ParseListingResponse(response);
		}
		
		private sealed class ListingEntryCollection
		{
			public List<ListingEntry> data {get; set;}
			
			public ListingEntryCollection()
			{
				this.data = new List<ListingEntry>();
			}
		}
		
		private sealed class ListingEntry
		{
			public string id {get; set;}
			public string upload_location {get; set;}
			public string type {get; set;}
		}
		
		/// <summary>
		/// The same JSON is read three times: once as light entries to learn each item's type, and
		/// once each as folder and file records. The i-th entry, folder and file come from the same
		/// array element, so the type at i decides which record is kept. Example: types [folder,
		/// file, folder] put elements 0 and 2 in folders and element 1 in files.
		/// </summary>
		private static Listing ParseListingResponse(string response)
		{
			ListingEntryCollection entries = DeserializeResponse<ListingEntryCollection>(response);
			FolderPropertiesCollection folders = DeserializeResponse<FolderPropertiesCollection>(response);
			FilePropertiesCollection files = DeserializeResponse<FilePropertiesCollection>(response);
			
			Listing listing = new Listing();
			for (int i = 0; i < entries.data.Count; i++)
			{
				if (IsFolder(entries.data[i]))
				{
					listing.folders.data.Add(folders.data[i]);
				}
				else
				{
					listing.files.data.Add(files.data[i]);
				}
			}
			
			return listing;
		}
		
		/// <summary>
		/// Any type other than exactly "folder" is treated as a file.
		/// </summary>
		private static bool IsFolder(ListingEntry entry)
		{
			return ("folder" == entry.type);
		}
		
		public static FileProperties GetFileProperties(string file_id, string access_token)
		{
			string response = APIGetRequest("{0}", file_id, access_token);
			return DeserializeResponse<FileProperties>(response);
		}
		
		public static FolderProperties GetFolderProperties(string folder_id, string access_token)
		{
			string response = APIGetRequest("{0}", folder_id, access_token);
			return DeserializeResponse<FolderProperties>(response);
		}
		
		public static UserProperties GetUserProperties(string user_id, string access_token)
		{
			string response = APIGetRequest("{0}", user_id, access_token);
			return DeserializeResponse<UserProperties>(response);
		}
		
		/// <summary>
		/// Reads the root folder of the user's drive through the skydrive path under the user id.
		/// </summary>
		public static FolderProperties GetOneDriveRootFolderProperties(string user_id, string access_token)
		{
			string response = APIGetRequest("{0}/skydrive", user_id, access_token);
			return DeserializeResponse<FolderProperties>(response);
		}
		
		public static Quota GetQuota(string user_id, string access_token)
		{
			string response = APIGetRequest("{0}/skydrive/quota", user_id, access_token);
			return DeserializeResponse<Quota>(response);
		}
		
		/// <summary>
		/// Exchanges an authorization code for tokens by posting a form body to the token endpoint;
		/// callback_webpage is written through Uri.ToString and must be the redirect used when the
		/// code was issued.
		/// </summary>
		public static AccessToken RequestAccessToken(ClientApplication client, string authorization_code)
		{
			using (WebClient web_client = SetupAuthorizationRequest())
			{
				Uri uri = GetAuthorizationWebServiceURL();
				string method = GetAuthorizationRequestMethod();
				
				string format = "client_id={0}&redirect_uri={1}&client_secret={2}&code={3}&grant_type=authorization_code";
				string data = string.Format(format, client.id, client.callback_webpage, client.secret, authorization_code);
				
				string response = web_client.UploadString(uri, method, data);
				AccessToken token = DeserializeResponse<AccessToken>(response);
				
				return token;
			}
		}
		
		/// <summary>
		/// Gets a new token set from a refresh token for a web client, sending the client secret.
		/// </summary>
		public static AccessToken RefreshAccessToken(ClientApplication client, string refresh_token)
		{
			using (WebClient web_client = SetupAuthorizationRequest())
			{
				Uri uri = GetAuthorizationWebServiceURL();
				string method = GetAuthorizationRequestMethod();
				
				string format = "client_id={0}&client_secret={1}&redirect_uri={2}&grant_type=refresh_token&refresh_token={3}";
				string data = string.Format(format, client.id, client.secret, client.callback_webpage, refresh_token);
				
				string response = web_client.UploadString(uri, method, data);
				AccessToken token = DeserializeResponse<AccessToken>(response);
				
				return token;
			}
		}
		
		/// <summary>
		/// Refresh for desktop clients: it uses the fixed desktop redirect page and sends no client
		/// secret.
		/// </summary>
		public static AccessToken RefreshAccessTokenDesktop(string client_id, string refresh_token)
		{
			using (WebClient client = SetupAuthorizationRequest())
			{
				Uri uri = GetAuthorizationWebServiceURL();
				string method = GetAuthorizationRequestMethod();
				
				string data = string.Format("client_id={0}&redirect_uri=https://login.live.com/oauth20_desktop.srf&grant_type=refresh_token&refresh_token={1}", client_id, refresh_token);
				
				string response = client.UploadString(uri, method, data);
				AccessToken token = DeserializeResponse<AccessToken>(response);
				
				return token;
			}
		}
		
		private static WebClient SetupAuthorizationRequest()
		{
			WebClient client = SetupRequest();
			client.Headers.Add(HttpRequestHeader.ContentType, GetAuthorizationContentTypeHeaderValue());
			return client;
		}
		
		private static Uri GetAuthorizationWebServiceURL()
		{
			return new Uri(@"https://login.live.com/oauth20_token.srf");
		}
		
		private static string GetAuthorizationRequestMethod()
		{
			return "POST";
		}
		
		/// <summary>
		/// Every WebClient here uses UTF-8 for string bodies and replies, and the byte[] overload
		/// of DeserializeResponse decodes with the same encoding.
		/// </summary>
		private static WebClient SetupRequest()
		{
			WebClient client = new WebClient();
			client.Encoding = GetRequestEncoding();
			return client;
		}
		
		private static string GetAuthorizationContentTypeHeaderValue()
		{
			return "application/x-www-form-urlencoded";
		}
		
		private static Encoding GetRequestEncoding()
		{
			return Encoding.UTF8;
		}
		
		/// <summary>
		/// All overloads end here: the byte[] one decodes as UTF-8, and the HttpWebResponse one
		/// first reads the whole stream as text.
		/// </summary>
		private static T DeserializeResponse<T>(string json)
		{
			return JSON.Deserialize<T>(json);
		}

		private static T DeserializeResponse<T>(byte[] response)
		{
			string json = GetRequestEncoding().GetString(response);
			return DeserializeResponse<T>(json);
		}
		
		private static T DeserializeResponse<T>(HttpWebResponse response)
		{
			using (Stream stream = response.GetResponseStream())
			{
				using (StreamReader textfile = new StreamReader(stream))
				{
					return DeserializeResponse<T>(textfile.ReadToEnd());
				}
			}
		}

		/// <summary>
		/// Parsing through ObjectID rejects a malformed id with ArgumentException before any
		/// request is sent.
		/// </summary>
		public static void RemoveFolder(string id, string access_token)
		{
			ObjectID object_id = new ObjectID(id);
			
			RemoveResource(object_id, access_token);
		}
		
		public static void RemoveFile(string id, string access_token)
		{
			ObjectID object_id = new ObjectID(id);
			RemoveResource(object_id, access_token);
		}
		
		/// <summary>
		/// The DELETE uses the id as rebuilt by ObjectID. Example: "file.xyz.ABC!5" is deleted as
		/// "file.0abc.ABC!5", and the root id "folder.abc" as itself.
		/// </summary>
		private static void RemoveResource(ObjectID id, string access_token)
		{
			string object_id = id.ToString();
			APIDeleteRequest("{0}", object_id, access_token);
		}
		
		/// <summary>
		/// Opens a modal sign-in dialog at the authorize page and returns its authorization_code
		/// only when the dialog ends with DialogResult.Yes; any other result throws
		/// OperationCanceledException.
		/// </summary>
		public static string RequestAuthorizationCodeInteractive(ClientApplication client, string scope)
		{
			const string website_format = "https://login.live.com/oauth20_authorize.srf?client_id={0}&scope={1}&response_type=code&redirect_uri={2}";
			string uri = string.Format(website_format, client.id, scope, client.callback_webpage);
			Uri authorization_webpage = new Uri(uri);
			
			using (SignInDialog dialog = new SignInDialog(authorization_webpage))
			{
				if (System.Windows.Forms.DialogResult.Yes == dialog.ShowDialog())
				{
					return dialog.authorization_code;
				}
				else
				{
					throw new OperationCanceledException("The user has denied access to the scope requested by the client application.");
				}
			}
		}
		
		/// <summary>
		/// Requests the logout page for this client; the reply is only disposed, so only an HTTP
		/// error comes out.
		/// </summary>
		public static void SignOut(ClientApplication client)
		{
			const string website_format = "https://login.live.com/oauth20_logout.srf?client_id={0}&redirect_uri={1}";
			string uri = string.Format(website_format, client.id, client.callback_webpage);
			Uri signout_webpage = new Uri(uri);
			WebRequest request = WebRequest.Create(signout_webpage);
			
			using (WebResponse response = request.GetResponse())
			{
				// No action.
			}
		}
		
		/// <summary>
		/// Files under 8388608 bytes (8 MiB) go as one PUT, read fully into memory; larger ones go
		/// as a streamed multipart POST. Example: 8388607 bytes uses PutFile, and 8388608 bytes
		/// uses PostFile.
		/// </summary>
		public static UploadedFileProperties UploadFile(string path, string folder_id, string access_token)
		{
			long file_size = FileSystem.GetFileSize(path);
			
			if (file_size < 8388608L)
			{
				return PutFile(path, folder_id, access_token);
			}
			else
			{
				return PostFile(path, folder_id, access_token);
			}
		}
		
		private static UploadedFileProperties PutFile(string path, string folder_id, string access_token)
		{
			string filename = Path.GetFileName(path);
			// The file name is escaped because it becomes part of the URI path.
			string object_path = String.Format("{0}/files/{1}", folder_id, Uri.EscapeDataString(filename));
			Uri request_uri = GetRequestURI(object_path, access_token);

			using (WebClient client = SetupRequest())
			{
				byte[] content = FileSystem.ReadFile(path);
				string method = "PUT";
				
				byte[] response = client.UploadData(request_uri, method, content);
				return DeserializeResponse<UploadedFileProperties>(response);
			}
		}
		
		/// <summary>
		/// Writes the header, the file bytes and the footer straight to the request stream.
		/// ContentLength is set from their sizes beforehand, so the file must keep the same size
		/// between measuring and reading.
		/// </summary>
		private static UploadedFileProperties PostFile(string path, string folder_id, string access_token)
		{
			string object_path = FormatObjectPath("{0}/files", folder_id);
			Uri request_uri = GetRequestURI(object_path, access_token);

			string begin_boundary = DateTime.Now.Ticks.ToString("X"); // Boundary that separates the parts of the multipart content.
			HttpWebRequest request = SetupPostFileRequest(request_uri, begin_boundary);

			string filename = Path.GetFileName(path);
			byte[] header = SetupPostFileRequestHeader(filename, begin_boundary);

			byte[] footer = SetupPostFileRequestFooter(begin_boundary);

			long data_size = FileSystem.GetFileSize(path);
			// With write buffering off, HttpWebRequest needs the exact length before
			// GetRequestStream, and it throws if the bytes written do not match it.
			request.ContentLength = header.Length + data_size + footer.Length;
			
			using (Stream post_stream = request.GetRequestStream())
			{
				post_stream.Write(header, 0, header.Length);
				
				using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
				{
					// UploadFile calls this only for files of at least 8 MiB, so the buffer is
					// 8388608 bytes.
					long chunk_size = Math.Min(8388608L, stream.Length);
					byte[] data = new byte[chunk_size];
					int bytes_read = 0;
					while (0 < (bytes_read = stream.Read(data, 0, data.Length)))
					{
						post_stream.Write(data, 0, bytes_read);
					}
				}

				post_stream.Write(footer, 0, footer.Length);

				using (HttpWebResponse post_response = request.GetResponse() as HttpWebResponse)
				{
					return DeserializeResponse<UploadedFileProperties>(post_response);
				}
			}
		}
		
		/// <summary>
		/// KeepAlive is off, there is no timeout, and write buffering is disabled so the file is
		/// not copied into memory before sending.
		/// </summary>
		private static HttpWebRequest SetupPostFileRequest(Uri address, string boundary)
		{
			HttpWebRequest request = WebRequest.Create(address) as HttpWebRequest;
			request.Method = "POST";
			request.ContentType = String.Format("multipart/form-data; boundary={0}", boundary);
			request.KeepAlive = false;
			request.Timeout = -1;
			request.AllowWriteStreamBuffering = false;

			return request;
		}
		
		/// <summary>
		/// Opens the single form part: the boundary line, a Content-Disposition that names the
		/// field "file" and gives the file name, the octet-stream type, and the blank line that
		/// starts the body.
		/// </summary>
		private static byte[] SetupPostFileRequestHeader(string filename, string boundary)
		{
			StringBuilder header_builder = new StringBuilder();

			header_builder.AppendFormat("--{0}", boundary);
			header_builder.Append("\r\n");
			header_builder.AppendFormat(@"Content-Disposition: form-data; name=""file""; filename=""{0}""", filename);
			header_builder.Append("\r\n");
			header_builder.Append("Content-Type: application/octet-stream");
			header_builder.Append("\r\n");
			header_builder.Append("\r\n");

			return GetRequestEncoding().GetBytes(header_builder.ToString());
		}
		
		/// <summary>
		/// Closes the part with CRLF, then writes the final boundary, marked by its trailing "--".
		/// </summary>
		private static byte[] SetupPostFileRequestFooter(string boundary)
		{
			StringBuilder footer_builder = new StringBuilder();

			footer_builder.Append("\r\n");
			footer_builder.AppendFormat("--{0}--", boundary);
			footer_builder.Append("\r\n");
			
			return GetRequestEncoding().GetBytes(footer_builder.ToString());
		}
	}

	#endregion
}
