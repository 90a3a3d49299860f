/*
 * Defines the COM contract for the S3 desktop client, with a fixed interface GUID and DispIds 1 to
 * 9 so late-bound callers can reach each method by number. Every method returns an int status and
 * passes any data back through out parameters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CALBELIX.API.Amazon.S3.COM
{
	[GuidAttribute("382D006C-1C67-490E-965C-DC5214AEF119")]
	public interface IDesktopClient
	{
		/// <summary>
		/// In DesktopClient this must run first: it creates the REST connection and stores the
		/// bucket name that every other call uses, creating the bucket if it is absent.
		/// </summary>
		[DispId(1)]
		int Init(
			string strBucketName,
			string strAccessKeyID,
			string strSecretAccessKeyID);

		[DispId(2)]
		int List(
			string strTargetDir,
			out string[] strList);

		[DispId(3)]
		int CreateFolder(
			string strFolder);

		[DispId(4)]
		int DeleteFolder(
			string strFolder);

		[DispId(5)]
		int DeleteFile(
			string strFile);

		[DispId(6)]
		int UploadFile(
			string strDstPath,
			IntPtr localFileHandle,
			string strSrcPath,
			uint dwWaitingThreadId);  

		[DispId(7)]
		int DownloadFile(
			string strDstPath,
			string strSrcPath,
			uint dwWaitingThreadId);

		[DispId(8)]
		int GetMDTM(
			string strKey,
			out DateTime dt);

		[DispId(9)]
		int GetFileSize(
			string strKey,
			out long nFileSize);
	}
}
