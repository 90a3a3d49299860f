/*
 * Wraps OneDrive REST and BITS calls for a desktop app, holding the current access and refresh
 * tokens and keeping them as JSON in a file at the given path. The constructor loads any saved
 * token, SignInInteractive obtains and saves a new one, and SignOut clears both memory and file.
 * Each file, folder and user call goes through one of three wrappers that pass the current access
 * token as the last argument. When such a call fails with 401 while a token is held, the token is
 * refreshed and saved, and the call is retried once with the new token. Uploads choose REST or
 * BITS by file size.
 */
using System;
using System.Text;
using System.Net;
using System.IO;

namespace CALBELIX.API.OneDrive
{
	public sealed class DesktopClient
	{

		/// <summary>
		/// Client settings used by sign-in, refresh and sign-out; taken from the DesktopApplication
		/// at construction.
		/// </summary>
		ClientApplication client;
		/// <summary>
		/// File the token JSON is read from and written to; SignOut deletes it.
		/// </summary>
		string access_token_path;

		/// <summary>
		/// Null or empty means not signed in, which turns off the refresh-and-retry path.
		/// </summary>
		string access_token;
		string refresh_token;

		/// <summary>
		/// Runs a call that takes one id plus the token. On a WebException with 401 and a held
		/// token, it refreshes once and retries; a failure of the retry propagates to the caller,
		/// and any other failure is rethrown unchanged.
		/// </summary>
		T UnaryAPICall<T>( BinaryAPIFunction<T> api_call,
		                   string object_id )
		{
			try
			{
				return api_call( object_id, access_token );
			}
			catch( WebException failure )
			{
				if( IsAccessTokenExpired(failure) )
				{
					RefreshAccessToken();
					return api_call( object_id, access_token );
				}
				else
					throw;
			}
		}

		/// <summary>
		/// The token is always the last parameter, so the wrappers can pass a refreshed token on
		/// retry.
		/// </summary>
		delegate T BinaryAPIFunction<T>( string object_id, string access_token );

		/// <summary>
		/// Same refresh-and-retry-once rule as UnaryAPICall, for calls taking two arguments before
		/// the token.
		/// </summary>
		T BinaryAPICall<T>( TernaryAPIFunction<T> api_call,
		                    string first, string second )
		{
			try
			{
				return api_call( first, second, access_token );
			}
			catch( WebException failure )
			{
				if( IsAccessTokenExpired(failure) )
				{
					RefreshAccessToken();
					return api_call( first, second, access_token );
				}
				else
					throw;
			}
		}

		delegate T TernaryAPIFunction<T>( string first, string second, string access_token );

		/// <summary>
		/// Same refresh-and-retry-once rule, for calls taking three arguments before the token.
		/// </summary>
		T TernaryAPICall<T>( QuaternaryAPIFunction<T> api_call,
		                    string first, string second, string third )
		{
			try
			{
				return api_call( first, second, third, access_token );
			}
			catch( WebException failure )
			{
				if( IsAccessTokenExpired(failure) )
				{
					RefreshAccessToken();
					return api_call( first, second, third, access_token );
				}
				else
					throw;
			}
		}

		delegate T QuaternaryAPIFunction<T>( string first, string second, string third, string access_token );

		/// <summary>
		/// A 401 counts as expiry only when a token was sent; with no token, no refresh is
		/// attempted and the error propagates.
		/// </summary>
		bool IsAccessTokenExpired( WebException failure )
		{
			return IsAccessTokenProvided() && IsUnauthorized(failure);
		}

		bool IsAccessTokenProvided()
		{
			return !String.IsNullOrEmpty( access_token );
		}

		static bool IsUnauthorized( WebException failure )
		{
			// Failures without an HTTP response, such as timeouts or name resolution errors, carry
			// no status and are not treated as unauthorized.
			HttpWebResponse response = failure.Response as HttpWebResponse;
			if( response == null ) return false;
			return HttpStatusCode.Unauthorized == response.StatusCode;
		}

		public DesktopClient( DesktopApplication client, string access_token_path )
		{
			this.client = client.client;
			this.access_token_path = access_token_path;
			try
			{
				// A missing token file leaves both tokens null, so the client starts signed out;
				// other load or parse errors propagate.
				ApplyAccessToken( LoadAccessToken(access_token_path) );
			}
			catch( FileNotFoundException ) {}
		}

		/// <summary>
		/// The user authorizes and a code comes back; the code is exchanged for tokens, which
		/// become current and are saved so the next constructor finds them.
		/// </summary>
		public void SignInInteractive( string scope )
		{
			string code = REST.RequestAuthorizationCodeInteractive( client, scope );
			AccessToken authorization = REST.RequestAccessToken( client, code );
			ApplyAccessToken( authorization );
			SaveAccesToken( authorization );
		}

		/// <summary>
		/// Uses the stored refresh token with the client id; the response replaces both tokens in
		/// memory and on disk, so any new refresh token it carries replaces the old one.
		/// </summary>
		void RefreshAccessToken()
		{
			AccessToken authorization = REST.RefreshAccessTokenDesktop( client.id,
			                                                            refresh_token );
			ApplyAccessToken( authorization );
			SaveAccesToken( authorization );
		}

		void ApplyAccessToken( AccessToken authorization )
		{
			access_token  = authorization.access_token;
			refresh_token = authorization.refresh_token;
		}

		/// <summary>
		/// Reads the file as ASCII and deserializes the same AccessToken shape that SaveAccesToken
		/// writes.
		/// </summary>
		static AccessToken LoadAccessToken( string path )
		{
			string json = FileSystem.TextFile.Read( path,
			                                        access_token_encoding );
			return CALBELIX.JSON.Deserialize<AccessToken>( json );
		}

		void SaveAccesToken( AccessToken authorization )
		{
			string json = CALBELIX.JSON.Serialize( authorization );
			FileSystem.TextFile.Write( access_token_path,
		                               json,
		                               access_token_encoding );
		}

		/// <summary>
		/// Shared by load and save so both read and write the file the same way.
		/// </summary>
		static Encoding access_token_encoding
		{
			get { return Encoding.ASCII; }
		}

		/// <summary>
		/// Server-side sign-out runs first; if it throws, the file and tokens stay in place.
		/// Afterwards IsSignedIn returns false without sending a request.
		/// </summary>
		public void SignOut()
		{
			REST.SignOut( client );
			File.Delete( access_token_path );
			access_token  = null;
			refresh_token = null;
		}

		static int SignOut( ClientApplication client )
		{
			REST.SignOut( client );
			return 0;
		}

		/// <summary>
		/// Probes the session by asking for the signed-in user's own properties via "me". This goes
		/// through the retry wrapper, so an expired token that refreshes successfully still counts
		/// as signed in.
		/// </summary>
		public bool IsSignedIn()
		{
			if( IsAccessTokenProvided() )
			{
				try
				{
					GetUserProperties( "me" );
					return true;
				}
				catch( WebException failure )
				{
					// A retry after a refresh that is also rejected, or a refresh token that the
					// server rejects (400, invalid_grant), means the session has lapsed.
					HttpWebResponse response = failure.Response as HttpWebResponse;
					if( IsUnauthorized(failure) || (response != null && HttpStatusCode.BadRequest == response.StatusCode) ) return false;
					else
						throw;
				}
			}
			else
				return false;
		}

		public UserProperties GetUserProperties( string user_id )
		{
			return UnaryAPICall( REST.GetUserProperties, user_id );
		}

		public Quota GetQuota( string user_id )
		{
			return UnaryAPICall( REST.GetQuota, user_id );
		}

		public FolderProperties CreateFolder( string parent_id,
		                                      string name,
		                                      string description )
		{
			return TernaryAPICall( REST.CreateFolder, parent_id, name, description );
		}

		public void RemoveFolder( string folder_id )
		{
			// The wrappers need a return value, so the void removal goes through a static overload
			// that returns a dummy 0.
			UnaryAPICall<int>( RemoveFolder, folder_id );
		}

		static int RemoveFolder( string folder_id, string access_token )
		{
			REST.RemoveFolder( folder_id, access_token );
			return 0;
		}

		public void RemoveFile( string file_id )
		{
			UnaryAPICall<int>( RemoveFile, file_id );
		}

		static int RemoveFile( string file_id, string access_token )
		{
			REST.RemoveFile( file_id, access_token );
			return 0;
		}

		public FolderProperties GetOneDriveRootFolderProperties( string user_id )
		{
			return UnaryAPICall( REST.GetOneDriveRootFolderProperties, user_id );
		}

		public Listing GetListing( string folder_id )
		{
			return UnaryAPICall( REST.GetListing, folder_id );
		}

		public FileProperties GetFileProperties( string file_id )
		{
			return UnaryAPICall( REST.GetFileProperties, file_id );
		}

		public FolderProperties GetFolderProperties( string folder_id )
		{
			return UnaryAPICall( REST.GetFolderProperties, folder_id );
		}

		public UploadedFileProperties UploadFile( string path, string folder_id )
		{
			long file_size = FileSystem.GetFileSize( path );

			// 64L << 20 is 64 MiB (67,108,864 bytes). A 10 MB file takes the single REST upload,
			// while a file of 64 MiB or more goes through BITS.
			if( file_size < (64L << 20) ) return UploadFileREST( path, folder_id );
			else
				return UploadFileBITS( path, folder_id );
		}

		UploadedFileProperties UploadFileREST( string path, string folder_id )
		{
			return BinaryAPICall( REST.UploadFile, path, folder_id );
		}

		/// <summary>
		/// BITS yields only a file id, so the result is built locally from that id, the local file
		/// name and an empty source.
		/// </summary>
		UploadedFileProperties UploadFileBITS( string path,
		                                       string object_id )
		{
			ObjectID resource_folder = new ObjectID( object_id );
			ObjectID file = UploadFileBITS( path, resource_folder );

			UploadedFileProperties props = new UploadedFileProperties();
			props.id = file.ToString();
			props.name = Path.GetFileName( path );
			props.source = String.Empty;
			return props;
		}

		/// <summary>
		/// For a root folder, the BITS target is the user id plus "/" and the escaped file name, so
		/// "my file.txt" becomes "/my%20file.txt". Otherwise the folder's resource id is the
		/// target.
		/// </summary>
		ObjectID UploadFileBITS( string path, ObjectID folder )
		{
			string file_id = String.Empty;

			if( folder.IsRoot() )
			{
				string name     = Path.GetFileName( path );
				string file_URL = String.Format( "/{0}", Uri.EscapeDataString(name) );
				string user_id  = folder.GetUserID();
				file_id = TernaryAPICall( BITS.UploadFile, path, user_id, file_URL );
			}
			else
			{
				string folder_id = folder.GetResourceID().ToString();
				file_id = BinaryAPICall( BITS.UploadFile, path, folder_id );
			}

			// The id string returned by BITS is wrapped as a file ObjectID.
			ResourceID id = new ResourceID( file_id );
			return new ObjectID( ObjectID.Type.file, id );
		}

		public void DownloadFile( string file_id, string path )
		{
			// The returned properties are discarded; the wrapper is used only for its
			// refresh-and-retry handling.
			BinaryAPICall( DownloadFile, file_id, path );
		}

		/// <summary>
		/// Fits the three-argument delegate. The returned name is taken from the local path, not
		/// from the server.
		/// </summary>
		static DownloadedFileProperties DownloadFile( string file_id,
		                                              string path,
		                                              string access_token )
		{
			REST.DownloadFile( file_id, path, access_token );

			return new DownloadedFileProperties( Path.GetFileName(path) );
		}

		/// <summary>
		/// Minimal result type that lets DownloadFile fit the generic wrappers.
		/// </summary>
		sealed class DownloadedFileProperties
		{
			public DownloadedFileProperties( string name )
			{
				this.name = name;
			}

			public string name { get; private set; }
		}

	}
}
