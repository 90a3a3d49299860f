/*
 * Declares the COM contract that DesktopClient implements. Each method returns an int status, zero
 * on success or an HRESULT, and passes results back through out parameters. Create must run before
 * the others.
 */
using System;

using System.Runtime.InteropServices;

namespace CALBELIX.API.OneDrive.COM
{
    /// <summary>
    /// The Guid identifies this interface to COM clients. COM clients bind to methods by their
    /// declared order, so reordering, inserting or removing members breaks compiled clients.
    /// </summary>
    [Guid("71D67503-B915-4BD2-B4C9-7772EE77DC5D")]
    public interface IDesktopClient
    {
        int Create(string client_id, string client_secret, string access_token_path);
        int SignInInteractive(string scope);
        int SignOut();
        int IsSignedIn(out bool result);
        int GetSignedInUserID(out string user_id);
        int GetUserName(out string name);
        int GetAvailableStorageSpace(string user_id, out long quota);
        int GetUnusedStorageSpace(string user_id, out long available);
        int CreateFolder(string parent_id, string name, out string id);
        int RemoveFolder(string id);
        int RemoveFile(string id);
        int GetOneDriveRootFolderID(string user_id, out string id);
        int GetListing(string folder_id, out string[] folders, out string[] files);  
        int GetFileName(string file_id, out string name);
        int GetFileSize(string file_id, out long size);
        int GetFileDateModified(string file_id, out DateTime modified);
        int GetFolderName(string folder_id, out string name);
        int GetFolderDateModified(string folder_id, out DateTime modified);
        int UploadFile(string path, string folder_id, out string id);
        int DownloadFile(string file_id, string path);
    }
}
