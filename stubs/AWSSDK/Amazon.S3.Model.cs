// Stand-in for the AWS SDK for .NET v1 (see Amazon.S3.cs): the requests, responses and progress arguments that
// CALBELIX.API.Amazon.S3 uses, each wrapping the served AWSSDK.S3 type that does the work.
extern alias v3;

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using V3 = v3::Amazon.S3;

namespace Amazon.S3.Model
{
	/// <summary>
	/// Only Key is carried over. The SDK's S3Object also has Size, LastModified and ETag.
	/// </summary>
	public class S3Object
	{
		public string Key { get; internal set; }
	}

	public class S3Bucket
	{
		public string BucketName { get; internal set; }
	}

	/// <summary>
	/// Only TransferredBytes is given. The SDK's progress arguments also carry TotalBytes and
	/// PercentDone.
	/// </summary>
	public class TransferProgressArgs : EventArgs
	{
		internal TransferProgressArgs(long transferred_bytes)
		{
			TransferredBytes = transferred_bytes;
		}

		public long TransferredBytes { get; private set; }
	}

	public class PutObjectProgressArgs : TransferProgressArgs
	{
		internal PutObjectProgressArgs(long transferred_bytes) : base(transferred_bytes) {}
	}

	public class WriteObjectProgressArgs : TransferProgressArgs
	{
		internal WriteObjectProgressArgs(long transferred_bytes) : base(transferred_bytes) {}
	}

	public class S3Response : IDisposable
	{
		public virtual void Dispose() {}
	}

	public class ListBucketsRequest {}

	public class ListBucketsResponse : S3Response
	{
		internal ListBucketsResponse(V3.Model.ListBucketsResponse response)
		{
			Buckets = new List<S3Bucket>();
			foreach (V3.Model.S3Bucket bucket in response.Buckets ?? new List<V3.Model.S3Bucket>())
			{
				Buckets.Add(new S3Bucket { BucketName = bucket.BucketName });
			}
		}

		public List<S3Bucket> Buckets { get; private set; }
	}

	public class PutBucketRequest
	{
		public string BucketName { get; set; }
	}

	public class PutBucketResponse : S3Response {}

	public class PutObjectRequest
	{
		public PutObjectRequest()
		{
			// The local server stores aws-chunked bodies as they come, so the body is sent plain.
			request.UseChunkEncoding = false;
			request.StreamTransferProgress += (sender, args) =>
			{
				EventHandler<PutObjectProgressArgs> handler = PutObjectProgressEvent;
				if (handler != null) handler(this, new PutObjectProgressArgs(args.TransferredBytes));
			};
		}

		public PutObjectRequest WithBucketName(string bucket_name) { request.BucketName = bucket_name; return this; }
		public PutObjectRequest WithKey(string key) { request.Key = key; return this; }
		public PutObjectRequest WithContentBody(string body) { request.ContentBody = body; return this; }
		public PutObjectRequest WithMetaData(string key, string value) { request.Metadata.Add(key, value); return this; }

		public Stream InputStream { set { request.InputStream = value; } }

		/// <summary>In milliseconds.</summary>
		public int Timeout { set { request.Timeout = TimeSpan.FromMilliseconds(value); } }

		public event EventHandler<PutObjectProgressArgs> PutObjectProgressEvent;

		internal readonly V3.Model.PutObjectRequest request = new V3.Model.PutObjectRequest();
	}

	public class PutObjectResponse : S3Response {}

	public class GetObjectRequest
	{
		public GetObjectRequest WithBucketName(string bucket_name) { request.BucketName = bucket_name; return this; }
		public GetObjectRequest WithKey(string key) { request.Key = key; return this; }

		/// <summary>In milliseconds. The served SDK has no timeout for one GET, so the client's own applies.</summary>
		public int Timeout { set {} }

		internal readonly V3.Model.GetObjectRequest request = new V3.Model.GetObjectRequest();
	}

	/// <summary>
	/// Headers holds Content-Length and Last-Modified; Metadata is keyed by the full "x-amz-meta-" names.
	/// </summary>
	public class GetObjectResponse : S3Response
	{
		internal GetObjectResponse(V3.Model.GetObjectResponse response)
		{
			this.response = response;

			Headers = new WebHeaderCollection();
			Headers[HttpResponseHeader.ContentLength] = response.Headers.ContentLength.ToString(CultureInfo.InvariantCulture);
			if (response.LastModified.HasValue)
			{
				Headers[HttpResponseHeader.LastModified] = response.LastModified.Value.ToUniversalTime().ToString("R");
			}

			Metadata = new NameValueCollection();
			foreach (string key in response.Metadata.Keys)
			{
				Metadata[key] = response.Metadata[key];
			}

			response.WriteObjectProgressEvent += (sender, args) =>
			{
				EventHandler<WriteObjectProgressArgs> handler = WriteObjectProgressEvent;
				if (handler != null) handler(this, new WriteObjectProgressArgs(args.TransferredBytes));
			};
		}

		public WebHeaderCollection Headers { get; private set; }
		public NameValueCollection Metadata { get; private set; }

		public event EventHandler<WriteObjectProgressArgs> WriteObjectProgressEvent;

		public void WriteResponseStreamToFile(string path)
		{
			response.WriteResponseStreamToFile(path);
		}

		public override void Dispose()
		{
			response.Dispose();
		}

		private readonly V3.Model.GetObjectResponse response;
	}

	public class DeleteObjectRequest
	{
		public DeleteObjectRequest WithBucketName(string bucket_name) { request.BucketName = bucket_name; return this; }
		public DeleteObjectRequest WithKey(string key) { request.Key = key; return this; }

		internal readonly V3.Model.DeleteObjectRequest request = new V3.Model.DeleteObjectRequest();
	}

	public class DeleteObjectResponse : S3Response {}

	public class ListObjectsRequest
	{
		public string BucketName { get; set; }
		public string Prefix { get; set; }
		public string Marker { get; set; }
	}

	public class ListObjectsResponse : S3Response
	{
		internal ListObjectsResponse(V3.Model.ListObjectsResponse response)
		{
			S3Objects = new List<S3Object>();
			foreach (V3.Model.S3Object s3obj in response.S3Objects ?? new List<V3.Model.S3Object>())
			{
				S3Objects.Add(new S3Object { Key = s3obj.Key });
			}
			NextMarker = response.NextMarker;
			IsTruncated = response.IsTruncated == true;
		}

		public List<S3Object> S3Objects { get; private set; }
		public string NextMarker { get; private set; }
		public bool IsTruncated { get; private set; }
	}
}
