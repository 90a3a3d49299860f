/*
 * Wraps the AWS SDK client for the operations the COM layer needs: checking and creating the
 * bucket, writing folder markers, uploading and downloading files, deleting objects, and querying
 * existence, size, modification time and one-level listings. The public overloads that take an
 * ObjectKey turn it into a string and call private string versions. Uploads and downloads share
 * m_nThreadId. It holds the caller's thread id only while a transfer runs and is reset in finally,
 * and during that time the SDK progress events are forwarded to that thread as WM_PROGRESS
 * messages. Upload writes the local file time into a metadata tag, and the modification-time query
 * reads that tag back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.S3;
using Amazon.S3.Model;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Net;
using System.Globalization;
using CALBELIX.Tools.Foundations.Constants;

namespace CALBELIX.API.Amazon.S3
{
	internal sealed class REST
	{
		#region Constructors

		public REST(string access_key_id, string secret_access_key)
		{
			api = new AmazonS3Client(access_key_id, secret_access_key);

			// Starting at the sentinel means ProgressCallback posts nothing until a transfer sets
			// a real thread id.
			m_nThreadId = INVALID_HANDLE_VALUE;
		}

		#endregion

		#region Methods

		[DllImport("user32.dll")]
		private static extern int PostThreadMessage(
			uint thread_id,
			uint message,
			int w_param,
			int l_param);

		/// <summary>
		/// Builds a Win32-facility HRESULT. For example, code 5 gives 5 | 0x00070000 | 0x80000000 =
		/// 0x80070005, and only the low 16 bits of the code are kept.
		/// </summary>
		public static int HResultFromWin32(ResultCodes.Win32 dwCode)
		{
			int hr = (int)dwCode;
			return ((hr & 0xFFFF) | (7 << 16) | unchecked((int)0x80000000));
		}

		private void ProgressHandler(Object sender, PutObjectProgressArgs args)
		{
			ProgressCallback(args);
		}

		private void ProgressHandler(Object sender, WriteObjectProgressArgs args)
		{
			ProgressCallback(args);
		}

		private void ProgressCallback(TransferProgressArgs state)
		{
			// Splits the 64-bit byte count across the two 32-bit message parameters, with the high
			// part in wParam and the low part in lParam. For example, 0x140000000 bytes gives high
			// = 1 and low = 0x40000000.
			if (INVALID_HANDLE_VALUE != m_nThreadId)
			{
				int sent_low =	(int)(state.TransferredBytes & 0xFFFFFFFF);
				int sent_high =	(int)(state.TransferredBytes >> 32);

				PostThreadMessage(
					m_nThreadId, WM_PROGRESS,
					sent_high,
					sent_low);
			}
		}

		/// <summary>
		/// Lists every bucket visible to the credentials and compares names exactly, returning
		/// false when none matches.
		/// </summary>
		public bool BucketExists(string name)
		{
			ListBucketsRequest lbs_req = new ListBucketsRequest();
			using(ListBucketsResponse lbs_rsp = api.ListBuckets(lbs_req))
			{
				foreach(S3Bucket bucket in lbs_rsp.Buckets)
				{
					if(bucket.BucketName == name)
					{
						return true;
					}
				}
			}

			return false;
		}

		public void CreateBucket(string name)
		{
			PutBucketRequest request = new PutBucketRequest();
			request.BucketName = name;
			using(api.PutBucket(request)){}
		}

		public void CreateObject(string bucket_name, ObjectKey key)
		{
			CreateObject(bucket_name, key.ToString());
		}

		private void CreateObject(string bucket_name, string key)
		{
			PutObjectRequest request = PreparePutRequest(bucket_name, key);
			// Folder markers get their own key as the body, so each marker object is non-empty.
			request.WithContentBody(key);
			using(api.PutObject(request)){}
		}

		public S3Object CreateObject(
			string bucket_name,
			ObjectKey key,
			string path,
			IntPtr raw_handle,
			uint callback_thread_id)
		{
			return CreateObject(bucket_name,
							key.ToString(),
							path,
							raw_handle,
							callback_thread_id);
		}

		private S3Object CreateObject(
			string bucket_name,
			string key,
			string path,
			IntPtr raw_handle,
			uint callback_thread_id)
		{
			// With ownsHandle false, disposing the FileStream leaves the caller's handle open; the
			// bytes come from that handle, and path is used only to read the last-write time.
			const bool release_intptr = false;
			SafeFileHandle file_handle = new SafeFileHandle(raw_handle, release_intptr);
			using(FileStream source_stream = new FileStream(file_handle, FileAccess.ReadWrite))
			{
				//Store the file modification time as a custom metadata tag
				FileInfo info = new FileInfo(path);
				string metadata_value	= info.LastWriteTime.ToString
											(
												date_modified_metadata_value_format,
												System.Globalization.CultureInfo.InvariantCulture
											);

				PutObjectRequest request = PreparePutRequest(bucket_name, key);
				request.WithMetaData(date_modified_metadata_key, metadata_value);
				request.InputStream = source_stream;
				// 86,400,000 ms is 24 hours.
				request.Timeout = 86400000;

				//converting the progress callback to S3 one
				request.PutObjectProgressEvent += new EventHandler<PutObjectProgressArgs>(ProgressHandler);

				try
				{
					// Progress messages go to the caller only while PutObject runs. Afterwards
					// QueryObject scans the bucket to return the stored object, and it throws
					// KeyNotFoundException if the key is not listed.
					m_nThreadId = callback_thread_id;

					using(PutObjectResponse response = api.PutObject(request))
					{
						//returning information about the object created
						return QueryObject(bucket_name, key);
					}
				}
				finally
				{
					m_nThreadId = INVALID_HANDLE_VALUE;
				}
			}
		}

		public void ReadObject(
			string bucket_name,
			ObjectKey key,
			string path,
			uint callback_thread_id)
		{
			ReadObject(bucket_name, key.ToString(), path, callback_thread_id);
		}

		private void ReadObject(
			string bucket_name,
			string key,
			string path,
			uint callback_thread_id)
		{
			GetObjectRequest request = PrepareGetRequest(bucket_name, key);
			request.Timeout = 86400000;

			using(GetObjectResponse response = api.GetObject(request))
			{
				// The handler is attached before WriteResponseStreamToFile so that progress is
				// reported while the file is being written.
				response.WriteObjectProgressEvent += new EventHandler<WriteObjectProgressArgs>(ProgressHandler);

				try
				{
					m_nThreadId = callback_thread_id;

					response.WriteResponseStreamToFile(path);
				}
				finally
				{
					m_nThreadId = INVALID_HANDLE_VALUE;
				}
			}
		}

		public void DeleteObject(string bucket_name, S3Object item)
		{
			DeleteObject(bucket_name, item.Key);
		}

		public void DeleteObject(string bucket_name, ObjectKey key)
		{
			DeleteObject(bucket_name, key.ToString());
		}

		private void DeleteObject(string bucket_name, string key)
		{
			DeleteObjectRequest request = new DeleteObjectRequest();

			request.WithBucketName(bucket_name);
			request.WithKey(key);
			
			using(api.DeleteObject(request)){}
		}

		public bool ObjectExist(string bucket_name, ObjectKey key)
		{
			try
			{
				// An empty key is the bucket root and counts as existing without a request, which
				// lets CreateFolder skip it.
				if(string.IsNullOrEmpty(key.ToString()))
				{
					return true;
				}

				QueryObject(bucket_name, key.ToString());
				return true;
			}
			catch(KeyNotFoundException)
			{
				return false;
			}
		}

		public long QueryObjectSize(string bucket_name, ObjectKey key)
		{
			return QueryObjectSize(bucket_name, key.ToString());
		}

		public long QueryObjectSize(string bucket_name, string key)
		{
			GetObjectRequest request = PrepareGetRequest(bucket_name, key);

			using(GetObjectResponse response = api.GetObject(request))
			{
				// The size is taken from the Content-Length header of the GET response.
				string size_string = response.Headers[HttpResponseHeader.ContentLength];
				return long.Parse(size_string);
			}
		}

		public DateTime QueryObjectModifiedTime(string bucket_name, ObjectKey key)
		{
			return QueryObjectModifiedTime(bucket_name, key.ToString());
		}

		private DateTime QueryObjectModifiedTime(string bucket_name, string key)
		{
			GetObjectRequest request = PrepareGetRequest(bucket_name, key);

			using(GetObjectResponse response = api.GetObject(request))
			{
				//See if there's a custom metatag that contains the modification time...
				string date_string = response.Metadata[date_modified_metadata_key];
				// Falls back to the server's Last-Modified header, parsed with the current
				// culture, when the upload tag yields no value.
				if(string.IsNullOrEmpty(date_string))
				{
					//...otherwise use the server's returned last modification time
					date_string = response.Headers[HttpResponseHeader.LastModified];
					return DateTime.Parse(date_string);
				}

				return DateTime.ParseExact(
						date_string,
						date_modified_metadata_value_format,
						System.Globalization.CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Lists the whole bucket with no prefix, page by page, following NextMarker while
		/// IsTruncated. It throws KeyNotFoundException when no exact key match is found, and
		/// ObjectExist turns that into false.
		/// </summary>
		private S3Object QueryObject(string bucket_name, string key)
		{
			//Note: we must use ListObjectsResponse instead of GetObjectResponse to get S3Objects
			ListObjectsRequest request = new ListObjectsRequest()
			{
				BucketName = bucket_name
			};

			ListObjectsResponse response;
			do
			{
				response = api.ListObjects(request);

				//Looking for the key object
				foreach(S3Object s3obj in response.S3Objects)
				{
					if(s3obj.Key == key)
					{
						//found!
						return s3obj;
					}
				}

				request.Marker = response.NextMarker;
			}
			while(response.IsTruncated);

			//Notify the caller
			throw new KeyNotFoundException();
		}

		public Listing QueryListing(string bucket_name, ObjectKey key)
		{
			return QueryListing(bucket_name, key.ToString());
		}

		private Listing QueryListing(string bucket_name, string key)
		{
			Listing listing = new Listing();
			ListObjectsRequest request = new ListObjectsRequest()
											{
												BucketName	= bucket_name,
												Prefix		= key
											};

			ListObjectsResponse response;
			do
			{
				response = api.ListObjects(request);

				//Collecting forlders & files from the listing
				foreach(S3Object s3obj in response.S3Objects)
				{
					// For example, with prefix "a/" the keys "a/" (empty remainder) and
					// "a/b/y.txt" are skipped, "a/x.txt" becomes a file and "a/b/" becomes a
					// folder.
					string entity_name = s3obj.Key.Substring(key.Length);
					if(!string.IsNullOrEmpty(entity_name))
					{
						if(-1 == entity_name.LastIndexOf('/'))
						{
							//There's no elements left, so this is a file
							listing.files.Add(s3obj);
						}
						else
						{
							//This is a file of a subdirectory, no interest
							int slash_pos = entity_name.Length - 1;
							// The entry is a folder only when its first slash is also its last
							// character.
							if(slash_pos == entity_name.IndexOf('/'))
							{
								//Only the trailing slash exists after this pos, so this is a folder
								listing.folders.Add(s3obj);
							}
						}
					}
				}

				request.Marker = response.NextMarker;
			}
			while(response.IsTruncated);

			return listing;
		}

		private GetObjectRequest PrepareGetRequest(string bucket_name, string key)
		{
			GetObjectRequest request = new GetObjectRequest();

			request.WithBucketName(bucket_name);
			request.WithKey(key);

			return request;
		}

		private PutObjectRequest PreparePutRequest(string bucket_name, string key)
		{
			PutObjectRequest request = new PutObjectRequest();

			request.WithBucketName(bucket_name);
			request.WithKey(key);

			return request;
		}

		#endregion

		#region Constants

		/// <summary>
		/// Posted to the caller's thread as a progress notification, with a value of WM_USER + 1.
		/// </summary>
		private const int WM_PROGRESS = 0x0401; //WM_USER + 1

		/// <summary>
		/// Used as the "no caller thread" sentinel for m_nThreadId.
		/// </summary>
		private const uint INVALID_HANDLE_VALUE = 0xFFFFFFFF;
		
		private const string date_modified_metadata_key = "x-amz-meta-date-modified";
		/// <summary>
		/// Written and parsed with this same format and the invariant culture, so the stored time
		/// round-trips to whole seconds.
		/// </summary>
		private const string date_modified_metadata_value_format = "M/d/yyyy h:mm:ss tt";
		
		#endregion

		#region Fields

		private uint m_nThreadId;

		private AmazonS3 api;

		#endregion
	}
}
