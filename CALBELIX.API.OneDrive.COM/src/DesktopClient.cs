/*
 * Exposes the OneDrive desktop client to COM callers as a set of methods that return an integer
 * status instead of throwing. Create must run first: it builds the wrapped client that every other
 * method reaches through the shared api field. Each public method calls one operation on that
 * client and copies one value from the result into an out parameter. Any exception is turned into
 * an HRESULT by Marshal.GetHRForException. On failure the out parameters are set to null, zero,
 * false or an empty DateTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace CALBELIX.API.OneDrive.COM
{
    /// <summary>
    /// With ClassInterfaceType.None no class interface is generated, so COM clients reach these
    /// members only through IDesktopClient. The Guid fixes the class identifier that clients use to
    /// create the object.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("E8D59CBF-8DCB-4743-B832-94A2B7CE36AD")]
    public sealed class DesktopClient : IDesktopClient
    {
        // return codes

        private const int NO_ERROR = 0;

        // member variables

        private CALBELIX.API.OneDrive.DesktopClient api;

        // public members

        public int Create(string client_id, string client_secret, string access_token_path)
        {
            try
            {
                // The api field is assigned only after both constructors succeed. A failure here
                // leaves any client from an earlier Create in place. If Create has never
                // succeeded, every other method dereferences a null field, and that exception
                // becomes its return code.
                var application = new DesktopApplication(client_id, client_secret);

                api = new CALBELIX.API.OneDrive.DesktopClient(application, access_token_path); return NO_ERROR;
            }
            catch (Exception exception)
            {
                // GetHRForException maps the exception to an HRESULT. Callers can tell success
                // from failure by comparing the result with zero.
                return Marshal.GetHRForException(exception);
            }
        }

        public int SignInInteractive(string scope)
        {
            try
            {
                api.SignInInteractive(scope); return NO_ERROR;
            }
            catch (Exception exception) { return Marshal.GetHRForException(exception); }
        }

        public int SignOut()
        {
            try
            {
                api.SignOut(); return NO_ERROR;
            }
            catch (Exception exception) { return Marshal.GetHRForException(exception); }
        }

        public int IsSignedIn(out bool result)
        {
            try
            {
                result = api.IsSignedIn(); return NO_ERROR;
            }
            catch (Exception exception)
            {
                // C# requires out parameters to be assigned on every path. The false written here
                // cannot be told apart from a real "not signed in", so callers must check the
                // return code first.
                result = false;
                return Marshal.GetHRForException(exception);
            }
        }

        public int GetSignedInUserID(out string user_id)
        {
            try
            {
                user_id = api.GetUserProperties("me").id;                      // 'me' refers to the signed in user.
                return NO_ERROR;
            }
            catch (Exception exception)
            {
                user_id = null;
                return Marshal.GetHRForException(exception);
            }
        }

        public int GetUserName(out string name)
        {
            try
            {
                name = api.GetUserProperties("me").name;                  // 'me' refers to the signed in user.
                return NO_ERROR;
            }
            catch (Exception exception)
            {
                name = null;
                return Marshal.GetHRForException(exception);
            }
        }

        public int GetAvailableStorageSpace(string user_id, out long quota)
        {
            try
            {
                // Each call queries the quota again. Reading total and unused space through two
                // methods makes two requests, so the two values may not match each other.
                quota = api.GetQuota(user_id).quota;
                return NO_ERROR;
            }
            catch (Exception exception)
            {
                // A zero here looks the same as a real zero quota. Only the nonzero return code
                // marks it as a failure.
                quota = 0;
                return Marshal.GetHRForException(exception);
            }
        }

        public int GetUnusedStorageSpace(string user_id, out long available)
        {
            try
            {
                available = api.GetQuota(user_id).available;
                return NO_ERROR;
            }
            catch (Exception exception)
            {
                available = 0;
                return Marshal.GetHRForException(exception);
            }
        }

        public int CreateFolder(string parent_id, string name, out string id)
        {
            try
            {
                // Only the new folder's id is passed back, so a later call such as GetFolderName
                // is needed to read its other properties.
                id = api.CreateFolder(parent_id, name, null).id;                
                return NO_ERROR;
            }
            catch (Exception exception)
            {
                id = null;
                return Marshal.GetHRForException(exception);
            }
        }

        public int RemoveFolder(string folder_id)
        {
            try
            {
                api.RemoveFolder(folder_id);
                return NO_ERROR;                
            }
            catch (Exception exception)
            {
                return Marshal.GetHRForException(exception); 
            }
        }

        public int RemoveFile(string file_id)
        {
            try
            {
                api.RemoveFile(file_id);
                return NO_ERROR;
            }
            catch (Exception exception)
            {
                return Marshal.GetHRForException(exception);
            }
        }

        public int GetOneDriveRootFolderID(string user_id, out string id)
        {
            try
            {
                id = api.GetOneDriveRootFolderProperties(user_id).id;
                return NO_ERROR;
            }
            catch (Exception exception)
            {
                id = null;
                return Marshal.GetHRForException(exception);
            }
        }

        // gets listing of a folder given its id.
        public int GetListing(string folder_id, out string[] folders, out string[] files)
        {
            try
            {
                // If the listing or either of its data lists is null, the exception is caught
                // below, and both arrays come back null rather than empty.
                var listing = api.GetListing(folder_id);
                folders = GetIdentifiers(listing.folders.data);
                files = GetIdentifiers(listing.files.data);
                return NO_ERROR;
            }
            catch (Exception exception)
            {
                // Both arrays are nulled together, even when the folders array was built before
                // the files step failed. A caller never receives half a listing.
                folders = null; files = null;
                return Marshal.GetHRForException(exception);
            }
        }

        // returns listing of identifiers
        private string[] GetIdentifiers(List<FolderProperties> folders)
        {
            // The capacity is preset to the element count. An empty folder list gives an empty
            // array, not null, and the ids keep the listing's order.
            var identifiers = new List<string>(folders.Count);
            foreach (var folder in folders) identifiers.Add(folder.id);
            return identifiers.ToArray();
        }

        // returns array of identifiers
        private string[] GetIdentifiers(List<FileProperties> files)
        {
            // This works the same way as the folder overload. For example, three files produce a
            // three-element array of their ids.
            var identifiers = new List<string>(files.Count);
            foreach (var file in files) identifiers.Add(file.id);
            return identifiers.ToArray();
        }

        public int UploadFile(string path, string folder_id, out string id)
        {
            try
            {
                // The item's properties are returned after the upload, and only the new id is
                // kept.
                id = api.UploadFile(path, folder_id).id;
                return NO_ERROR;
            }
            catch (Exception exception)
            {
                id = null;
                return Marshal.GetHRForException(exception);
            }
        }

        public int DownloadFile(string file_id, string path)
        {
            try
            {
                api.DownloadFile(file_id, path);
                return NO_ERROR;
            }
            catch (Exception exception)
            {
                return Marshal.GetHRForException(exception);
            }
        }

        public int GetFileName(string file_id, out string name)
        {
            try
            {
                name = api.GetFileProperties(file_id).name;
                return NO_ERROR;
            }
            catch (Exception exception)
            {
                name = null;
                return Marshal.GetHRForException(exception);
            }
        }

        public int GetFileSize(string file_id, out long size)
        {
            try
            {
                size = api.GetFileProperties(file_id).size;
                return NO_ERROR;
            }
            catch (Exception exception)
            {
                size = 0; 
                return Marshal.GetHRForException(exception);
            }
        }

        public int GetFileDateModified(string file_id, out DateTime modified)
        {
            try
            {
                // DateTime.Parse reads the service's time string using the current culture's
                // formatting rules. A null or unparseable string throws here and is reported like
                // any other failure.
                modified = DateTime.Parse(api.GetFileProperties(file_id).updated_time);
                return NO_ERROR;
            }
            catch (Exception exception)
            {
                // new DateTime() equals DateTime.MinValue, which is the failure placeholder for
                // this out value.
                modified = new DateTime();
                return Marshal.GetHRForException(exception);
            }
        }

        public int GetFolderName(string folder_id, out string name)
        {
            try
            {
                name = api.GetFolderProperties(folder_id).name;
                return NO_ERROR;
            }
            catch (Exception exception)
            {
                name = null;
                return Marshal.GetHRForException(exception);
            }
        }

        public int GetFolderDateModified(string folder_id, out DateTime modified)
        {
            try
            {
                // This parses the folder's update time the same way as GetFileDateModified, with
                // the same culture rules and the same failure placeholder.
                modified = DateTime.Parse(api.GetFolderProperties(folder_id).updated_time);
                return NO_ERROR;
            }
            catch (Exception exception)
            {
                modified = new DateTime();
                return Marshal.GetHRForException(exception);
            }
        }
    }
}
