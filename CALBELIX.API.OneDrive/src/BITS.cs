/*
 * Uploads a local file to OneDrive storage through a BITS-style session over HTTPS, and defines
 * the data types that REST fills from JSON replies. An upload opens a session with a
 * Create-Session packet, sends the file as consecutive Fragment packets that each carry a
 * Content-Range, and ends with Close-Session, whose X-Resource-Id header is returned. If anything
 * throws after the session opens, a Cancel-Session packet is sent before the exception is
 * rethrown. Every packet is a POST to the same target URI built by PrepareRequest, and the session
 * id is passed from call to call as a header. ResourceID parses "bearer!serial" ids and supplies
 * the user id used in the target host names.
 */
namespace CALBELIX.API.OneDrive
{
	using System;
	using System.IO;
	using System.Net;

	public static class BITS
	{
		/// <summary>
		/// Header names read from server replies; PacketType and SessionID share their text with
		/// the request-side names below.
		/// </summary>
		private static class HttpResponseHeader
		{
			public const string PacketType = "BITS-Packet-Type";
			public const string Protocol = "BITS-Protocol";
			public const string SessionID = "BITS-Session-Id";
			public const string ReceivedContentRange = "BITS-Received-Content-Range";
			public const string ResourceID = "X-Resource-Id";
		}
		
		private static class HttpRequestHeader
		{
			public const string PacketType = "BITS-Packet-Type";
			public const string SupportedProtocols = "BITS-Supported-Protocols";
			public const string HttpMethodOverride = "X-Http-Method-Override";
			public const string SessionID = "BITS-Session-Id";
		}
		
		private static class PacketType
		{
			public const string ACK = "ACK";
			public const string CancelSession = "Cancel-Session";
			public const string CloseSession = "Close-Session";
			public const string CreateSession = "Create-Session";
			public const string Fragment = "Fragment";
		}
		
		private static class HttpMethod
		{
			public const string Post = "BITS_POST";
		}
		
		/// <summary>
		/// Sent as the only supported protocol in BITS-Supported-Protocols when a session is
		/// created.
		/// </summary>
		private const string protocol_version = "{7df0354d-249b-430f-820d-3d2a9bef4931}";
		
		/// <summary>
		/// Uploads to a path under the user's LiveFolders tree and returns the resource id from
		/// Close-Session; onedrive_path follows the rules noted on the path-based GetUploadTarget.
		/// </summary>
		public static string UploadFile(string path, string user_id, string onedrive_path, string access_token)
		{
			Uri target = GetUploadTarget(user_id, onedrive_path);
			return UploadFile(path, target, access_token);
		}
		
		/// <summary>
		/// Uploads into the folder named by a "bearer!serial" id and keeps the local file name; a
		/// malformed folder_id throws ArgumentException from ResourceID before any request is made.
		/// </summary>
		public static string UploadFile(string path, string folder_id, string access_token)
		{
			ResourceID folder = new ResourceID(folder_id);
			string filename = Path.GetFileName(path);
			
			Uri target = GetUploadTarget(folder, filename);
			return UploadFile(path, target, access_token);
		}
		
		private static Uri GetUploadTarget(string user_id, string onedrive_path)
		{
			// user_id fills both placeholders; onedrive_path must start with "/" to join after
			// LiveFolders, and its name must be escaped already.
			return new Uri(string.Format(
					@"https://cid-{0}.users.storage.live.com/users/0x{0}/LiveFolders{1}",
					user_id, onedrive_path));
		}
		
		/// <summary>
		/// Builds the item URI from the folder id and the escaped file name. Example: folder
		/// "ABC!12" and file "a b.txt" give host cid-0abc and path items/ABC!12/a%20b.txt.
		/// </summary>
		private static Uri GetUploadTarget(ResourceID destination, string filename)
		{
			string user_id = destination.GetUserID();
			string resource_id = destination.ToString();
			
			return new Uri(string.Format(
					@"https://cid-{0}.users.storage.live.com/items/{1}/{2}",
					user_id, resource_id, Uri.EscapeDataString(filename)));
		}

		private static string UploadFile(string path, Uri target, string access_token)
		{
			// The session is opened outside the try, so a failed Create-Session throws without
			// sending any cancel request.
			string session_id = RequestUploadSession(target, access_token);
			
			try
			{
				// Fragments are at most 8 * 1048576 = 8388608 bytes (8 MiB).
				UploadFile(path, (8 * 1048576), target, access_token, session_id);
				return CloseUploadSession(target, session_id, access_token);
			}
			catch (Exception)
			{
				// If the cancel request itself throws, that exception propagates in place of the
				// one that caused the cancel.
				CancelUploadSession(target, session_id, access_token);
				throw;
			}
		}
		
		/// <summary>
		/// Sends the whole file fragment by fragment, and each call moves the stream forward by the
		/// bytes it wrote. An empty file sends no fragments and returns 0, and the caller still
		/// closes the session. Example: a 20 MiB file with 8 MiB fragments takes three calls,
		/// covering bytes 0-8388607, 8388608-16777215 and 16777216-20971519.
		/// </summary>
		private static long UploadFile(string path, long fragment_size, Uri target, string access_token, string session_id)
		{
			using (FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read))
			{
				long end_of_fragment = 0;
				
				while (source.Position < source.Length)
				{
					end_of_fragment = UploadFileFragment(source, fragment_size, target, session_id, access_token);
				}
				
				return end_of_fragment;
			}
		}
		
		/// <summary>
		/// Opens the upload session and returns the BITS-Session-Id header, which every later
		/// packet for this file must carry.
		/// </summary>
		private static string RequestUploadSession(Uri target, string access_token)
		{
			HttpWebRequest request = PrepareRequest(target, access_token);
			request.Headers.Add(HttpRequestHeader.PacketType, PacketType.CreateSession);
			request.Headers.Add(HttpRequestHeader.SupportedProtocols, protocol_version);
			
			using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
			{
				return response.Headers.Get(HttpResponseHeader.SessionID);
			}
		}
		
		/// <summary>
		/// Commits the uploaded fragments and returns the X-Resource-Id header of the created item.
		/// </summary>
		private static string CloseUploadSession(Uri target, string session_id, string access_token)
		{
			HttpWebRequest request = PrepareRequest(target, access_token);
			request.Headers.Add(HttpRequestHeader.PacketType, PacketType.CloseSession);
			request.Headers.Add(HttpRequestHeader.SessionID, session_id);
			
			using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
			{
				return response.Headers.Get(HttpResponseHeader.ResourceID);
			}
		}
		
		/// <summary>
		/// Asks the server to drop the session; the reply is only opened and disposed so that the
		/// request completes.
		/// </summary>
		private static void CancelUploadSession(Uri target, string session_id, string access_token)
		{
			HttpWebRequest request = PrepareRequest(target, access_token);
			request.Headers.Add(HttpRequestHeader.PacketType, PacketType.CancelSession);
			request.Headers.Add(HttpRequestHeader.SessionID, session_id);
			
			using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
			{
				// No action.
			}
		}
		
		/// <summary>
		/// Sends the next fragment, starting at the stream's current position, and returns the
		/// received-range header parsed as a long. The stream position left by this call is where
		/// the next fragment starts, and the caller's loop depends on that to advance.
		/// </summary>
		private static long UploadFileFragment(Stream data, long size, Uri target, string session_id, string access_token)
		{
			HttpWebRequest request = PrepareRequest(target, access_token);
			request.Headers.Add(HttpRequestHeader.PacketType, PacketType.Fragment);
			request.Headers.Add(HttpRequestHeader.SessionID, session_id);
			
			// The fragment is the smaller of the bytes left and the fragment size; this
			// ContentLength replaces the 0 set by PrepareRequest and must match the bytes written
			// below.
			long virtual_size = Math.Min(data.Length - data.Position, size);
			request.ContentLength = virtual_size;
			
			// Content-Range uses inclusive byte positions. Example: position 8388608, size 8388608
			// and length 20971520 give "bytes 8388608-16777215/20971520".
			string content_range = string.Format("bytes {0}-{1}/{2}",
				data.Position, (data.Position + virtual_size - 1), data.Length);
			
			request.Headers.Add(System.Net.HttpRequestHeader.ContentRange, content_range);
			
			using (Stream cloud_data = request.GetRequestStream())
			{
				int chunk_size = (8 * 1048576);
				byte[] buffer = new byte[chunk_size];
				
				while (0 < virtual_size)
				{
					// virtual_size is at most size, which UploadFile passes as 8 MiB, so the int
					// cast keeps the full value.
					int bytes_to_read = Math.Min(buffer.Length, (int)virtual_size);
					
					int bytes_read = data.Read(buffer, 0, bytes_to_read);
					
					cloud_data.Write(buffer, 0, bytes_read);
					// Only the bytes actually read are counted, so a short Read just leads to
					// another pass of the loop.
					virtual_size -= bytes_read;
				}
			}
			
			using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
			{
				string data_received = response.Headers.Get(HttpResponseHeader.ReceivedContentRange);
				return long.Parse(data_received);
			}
		}
		
		/// <summary>
		/// Every BITS packet is an HTTP POST that carries BITS_POST in X-Http-Method-Override and a
		/// bearer token. ContentLength starts at 0 so packets with no body can be sent as they are,
		/// and only UploadFileFragment raises it.
		/// </summary>
		private static HttpWebRequest PrepareRequest(Uri target, string access_token)
		{
			string authorization = GetAuthorizationHeaderValue(access_token);
			
			HttpWebRequest request = WebRequest.Create(target) as HttpWebRequest;
			request.Method = "POST";
			request.Headers.Add(HttpRequestHeader.HttpMethodOverride, HttpMethod.Post);
			request.Headers.Add(System.Net.HttpRequestHeader.Authorization, authorization);
			request.ContentLength = 0;
			
			return request;
		}
		
		private static string GetAuthorizationHeaderValue(string access_token)
		{
			return string.Format("Bearer {0}", access_token);
		}
	}
	
	#region TYPE_DEFINITION

	/// <summary>
	/// Filled from the token endpoint's JSON reply by REST's RequestAccessToken and refresh
	/// methods.
	/// </summary>
	public sealed class AccessToken
	{
		public string token_type {get; set;}
		public int expires_in {get; set;}
		public string scope {get; set;}
		public string access_token {get; set;}
		public string refresh_token {get; set;}
		public string authentication_token {get; set;}
		public string user_id {get; set;}
	}
	
	/// <summary>
	/// Metadata of one file, returned by the REST file and listing calls; times are kept as the
	/// strings received.
	/// </summary>
	public sealed class FileProperties
	{
		public sealed class UserProperties
		{
			public string name {get; set;}
			public string id {get; set;}
		}
		
		public sealed class SharedProperties
		{
			public string access {get; set;}
		}
		
		public string id {get; set;}
		public FileProperties.UserProperties from {get; set;}
		public string name {get; set;}
		public string description {get; set;}
		public string parent_id {get; set;}
		public long size {get; set;}
		public string upload_location {get; set;}
		public int comments_count {get; set;}
		public bool comments_enabled {get; set;}
		public bool is_embeddable {get; set;}
		public string source {get; set;}
		public string link {get; set;}
		public string type {get; set;}
		public FileProperties.SharedProperties shared_with {get; set;}
		public string created_time {get; set;}
		public string updated_time {get; set;}
		public string client_updated_time {get; set;}
		public string sort_by {get; set;}
	}

	/// <summary>
	/// The constructor creates an empty list, so an instance made with new never has a null data.
	/// </summary>
	public sealed class FilePropertiesCollection
	{
		public System.Collections.Generic.List<FileProperties> data {get; set;}
		
		public FilePropertiesCollection()
		{
			this.data = new System.Collections.Generic.List<FileProperties>();
		}
	}
	
	/// <summary>
	/// Result of REST.UploadFile, for both the PUT path and the multipart POST path.
	/// </summary>
	public sealed class UploadedFileProperties
	{
		public string id {get; set;}
		public string name {get; set;}
		public string source {get; set;}
	}
	
	/// <summary>
	/// Metadata of one folder, returned by the folder, root, create-folder and listing calls.
	/// </summary>
	public sealed class FolderProperties
	{
		public sealed class UserProperties
		{
			public string name {get; set;}
			public string id {get; set;}
		}

		public sealed class SharedProperties
		{
			public string access {get; set;}
		}

		public string id {get; set;}
		public FolderProperties.UserProperties from {get; set;}
		public string name {get; set;}
		public string description {get; set;}
		public int count {get; set;}
		public string link {get; set;}
		public string parent_id {get; set;}
		public string upload_location {get; set;}
		public bool is_embeddable {get; set;}
		public string type {get; set;}
		public string created_time {get; set;}
		public string updated_time {get; set;}
		public string client_updated_time {get; set;}
		public FolderProperties.SharedProperties shared_with {get; set;}
		public string sort_by {get; set;}
	}

	/// <summary>
	/// Result of REST.GetListing; the constructor creates both collections, and the listing code
	/// only adds to their lists.
	/// </summary>
	public sealed class Listing
	{
		public FolderPropertiesCollection folders {get; private set;}
		public FilePropertiesCollection files {get; private set;}
		
		public Listing()
		{
			this.folders = new FolderPropertiesCollection();
			this.files = new FilePropertiesCollection();
		}
	}
	
	/// <summary>
	/// Storage totals from REST.GetQuota, in the units the service reports.
	/// </summary>
	public struct Quota
	{
		public long quota {get; set;}
		public long available {get; set;}
	}

	public sealed class FolderPropertiesCollection
	{
		public System.Collections.Generic.List<FolderProperties> data {get; set;}
		
		public FolderPropertiesCollection()
		{
			this.data = new System.Collections.Generic.List<FolderProperties>();
		}
	}
	
	/// <summary>
	/// Profile fields returned by REST.GetUserProperties.
	/// </summary>
	public sealed class UserProperties
	{
		public string id {get; set;}
		public string name {get; set;}
		public string first_name {get; set;}
		public string last_name {get; set;}
		public string link {get; set;}
		public string gender {get; set;}
		public string locale {get; set;}
		public string updated_time {get; set;}
	}
	
	/// <summary>
	/// Parses ids of the form "bearer!serial" and rebuilds both that id and the derived user id
	/// from the two parts.
	/// </summary>
	public sealed class ResourceID
	{
		private const int bearer_index = 0;
		private const int serial_number_index = 1;
		
		private string bearer;
		private string serial_number;
		
		/// <summary>
		/// Exactly one '!' is accepted: "ABC!12" parses, while "ABC" and "A!B!C" throw
		/// ArgumentException; a null id throws from Split before this check is reached.
		/// </summary>
		public ResourceID(string id)
		{
			string[] components = id.Split('!');
			
			if (2 == components.Length)
			{
				this.bearer = components[bearer_index];
				this.serial_number = components[serial_number_index];
			}
			else
			{
				throw new ArgumentException("Invalid resource identifier format is provided.", "id");
			}
		}
		
		/// <summary>
		/// The user id is the bearer in lower case with a leading "0"; for bearer "ABC" it is
		/// "0abc", and the upload targets and ObjectID put this value into their ids.
		/// </summary>
		public string GetUserID()
		{
			return this.bearer.ToLowerInvariant().Insert(0, "0");
		}
		
		/// <summary>
		/// Rebuilds the id in its "bearer!serial" form and keeps the bearer's original case.
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0}!{1}", this.bearer, this.serial_number);
		}
	}

	#endregion
}
