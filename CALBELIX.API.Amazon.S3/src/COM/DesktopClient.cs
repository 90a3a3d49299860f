using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.S3;
using System.Runtime.InteropServices;
using CALBELIX.Tools.Foundations.Constants;
using Amazon.S3.Model;

namespace CALBELIX.API.Amazon.S3.COM
{
	//Generates a Globally Unique Identifier (GUID) from a 128-bit integer (16 bytes)
	[Guid("1EF4DAE8-BE6E-4269-83BD-BD50DC4E99BC")]

	// Provides a simplified view of a class in a COM client. 
	[ClassInterface(ClassInterfaceType.None)]
	public class DesktopClient : IDesktopClient
	{
		public DesktopClient()
		{
			m_S3ErrCodes = new S3ErrorCodeTranslator();
		}

		#region CS: { IDesktopClient Methods }

		/// <summary>
		/// Must be called before any other method, because api and bucket_name stay null until
		/// then. Creates the bucket if the credentials do not already own it.
		/// </summary>
		public int Init(
			string strBucketName,
			string strAccessKeyID,
			string strSecretAccessKeyID)
		{
			try
			{
				//The bucket is a container in Amazon S3 that stores objects (files).
				//Every object is contained in a bucket.
				//For example, if the object named photos/puppy.jpg is stored in a
				//bucket, the object is addressable by the bucket's URL followed
				//by photos/puppy.jpg
				bucket_name = strBucketName;
				api = new REST(strAccessKeyID, strSecretAccessKeyID);

				if(!api.BucketExists(bucket_name))
				{
					api.CreateBucket(bucket_name);
				}

				return (int)ErrorCode.Success;
			}
			catch(AmazonS3Exception s3e)
			{
				return m_S3ErrCodes.Translate(s3e);
			}
			catch(Exception e)
			{
				return Marshal.GetHRForException(e);
			}
		}

		/// <summary>
		/// Keeps the trailing slash. For example, "a/b/c.txt" gives "a/b/", and "c.txt" gives ""
		/// because LastIndexOf returns -1.
		/// </summary>
		private string GetParentDirectory(string strPath)
		{
			strPath = strPath.TrimEnd('/');
			int nCut = strPath.LastIndexOf('/');
			return strPath.Substring(0, nCut + 1);
		}

		public int List(
			string strTargetDir,
			out string[] strList)
		{
			// The out array is null on any failure.
			strList = null;

			try
			{
				//Storage key is the Amazon-specific file path (directory + file): 
				//bucket://[bucket]/[objectKey]
				//E.x.: ObjectKey == "photos/puppy.jpg"
				ObjectKey key = new ObjectKey(strTargetDir.TrimEnd('/') + '/');
				// Folders are listed before files. Keys are full bucket keys, not names relative
				// to the directory.
				Listing listing = api.QueryListing(bucket_name, key);

				//init with alocated size
				List<string> l = new List<string>(listing.folders.Count + listing.files.Count);
				foreach(S3Object obj in listing.folders)
				{
					l.Add(obj.Key);
				}
				
				foreach(S3Object obj in listing.files)
				{
					l.Add(obj.Key);
				}

				strList = l.ToArray();

				return (int)ErrorCode.Success;
			}
			catch(AmazonS3Exception s3e)
			{
				return m_S3ErrCodes.Translate(s3e);
			}
			catch(Exception e)
			{
				return Marshal.GetHRForException(e);
			}
		}

		/// <summary>
		/// Creates a marker for each path level, from top to bottom. For example, "a/b" creates
		/// "a/" and then "a/b/", skipping any that already exist. An empty input creates nothing,
		/// since its marker "/" is the root's empty key.
		/// </summary>
		public int CreateFolder(string strFolder)
		{
			try
			{
				int  nRes = (int)ResultCodes.Win32.ERROR_SUCCESS;
				strFolder = strFolder.TrimEnd('/');

				string	strFolderToCreate	= string.Empty;
				string[] folders = strFolder.Split('/');

				for(int i=0; i<folders.Length  && nRes == (int)ResultCodes.Win32.ERROR_SUCCESS; ++i)
				{
					strFolderToCreate += folders[i] + '/';

					ObjectKey folder_key = new ObjectKey(strFolderToCreate);
					bool bExists = api.ObjectExist(bucket_name, folder_key);

					if(nRes == (int)ResultCodes.Win32.ERROR_SUCCESS && !bExists)
					{
						api.CreateObject(bucket_name, folder_key);
					}
				}

				return nRes;
			}
			catch(AmazonS3Exception s3e)
			{
				return m_S3ErrCodes.Translate(s3e);
			}
			catch(Exception e)
			{
				return Marshal.GetHRForException(e);
			}
		}

		/// <summary>
		/// Deletes files first, then subfolders recursively, then the folder marker. It stops at
		/// the first subfolder that fails, leaving earlier deletions in place.
		/// </summary>
		public int DeleteFolder(string strFolder)
		{
			try
			{
				ObjectKey key = new ObjectKey(strFolder.TrimEnd('/') + '/');
				Listing listing = api.QueryListing(bucket_name, key);

				foreach(S3Object file in listing.files)
				{
					api.DeleteObject(bucket_name, file);
				}

				foreach(S3Object folder in listing.folders)
				{
					int nResult = DeleteFolder(folder.Key);
					if(nResult != (int)ResultCodes.Win32.ERROR_SUCCESS)
					{
						return nResult;
					}
				}

				api.DeleteObject(bucket_name, key);
				return (int)ResultCodes.Win32.ERROR_SUCCESS;
			}
			catch(AmazonS3Exception s3e)
			{
				return m_S3ErrCodes.Translate(s3e);
			}
			catch(Exception e)
			{
				return Marshal.GetHRForException(e);
			}
		}

		public int DeleteFile(string strFile)
		{
			try
			{
				ObjectKey key = new ObjectKey(strFile);
				api.DeleteObject(bucket_name, key);

				return (int)ErrorCode.Success;
			}
			catch(AmazonS3Exception s3e)
			{
				return m_S3ErrCodes.Translate(s3e);
			}
			catch(Exception e)
			{
				return Marshal.GetHRForException(e);
			}
		}

		public int UploadFile(
			string strLocalPath,
			IntPtr localFileHandle, 
			string strRemotePath,
			uint dwWaitingThreadId)
		{
			try
			{
				// Parent folders are created before upload so listings can reach the file. A
				// root-level file gives an empty parent, which is then handled as
				// CreateFolder("").
				string parent_dir = GetParentDirectory(strRemotePath);
				int nResult = CreateFolder(parent_dir);
				if(nResult != (int)ErrorCode.Success)
				{
					return nResult;
				}

				//Note: Storage Key is an S3-specific file key that might contain
				//directory information in the following form:
				//[bucket URL]/[objectKey]
				//E.x.: ObjectKey == "photos/puppy.jpg"
				ObjectKey key = new ObjectKey(strRemotePath);

				//Parameters: [bucket s3 location] + [object directory] + [object name]
				api.CreateObject(bucket_name, key, strLocalPath, localFileHandle, dwWaitingThreadId);

				return (int)ErrorCode.Success;
			}
			catch(AmazonS3Exception s3e)
			{
				return m_S3ErrCodes.Translate(s3e);
			}
			catch(Exception e)
			{
				return Marshal.GetHRForException(e);
			}
		}

		public int DownloadFile(
			string strLocalPath,
			string strRemotePath,
			uint dwWaitingThreadId)
		{
			try
			{
				ObjectKey key = new ObjectKey(strRemotePath);
				api.ReadObject(bucket_name, key, strLocalPath, dwWaitingThreadId);

				return (int)ErrorCode.Success;
			}
			catch(AmazonS3Exception s3e)
			{
				return m_S3ErrCodes.Translate(s3e);
			}
			catch(Exception e)
			{
				return Marshal.GetHRForException(e);
			}
		}

		public int GetMDTM(string strKey, out DateTime dt)
		{
			// dt stays default(DateTime) on failure.
			dt = new DateTime();
			try
			{
				ObjectKey key = new ObjectKey(strKey);
				dt = api.QueryObjectModifiedTime(bucket_name, key);

				return (int)ErrorCode.Success;
			}
			catch(AmazonS3Exception s3e)
			{
				return m_S3ErrCodes.Translate(s3e);
			}
			catch(Exception e)
			{
				return Marshal.GetHRForException(e);
			}
		}

		public int GetFileSize(string strPath, out long nFileSize)
		{
			nFileSize = 0;

			try
			{
				ObjectKey key = new ObjectKey(strPath);
				nFileSize = api.QueryObjectSize(bucket_name, key);
				return (int)ErrorCode.Success;
			}
			catch(AmazonS3Exception s3e)
			{
				return m_S3ErrCodes.Translate(s3e);
			}
			catch(Exception e)
			{
				return Marshal.GetHRForException(e);
			}
		}

		#endregion	 

		#region Fields

		private REST api;
		private string bucket_name;
		private S3ErrorCodeTranslator m_S3ErrCodes;

		#endregion
	}
}
