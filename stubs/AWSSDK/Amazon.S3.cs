// Stand-in for the AWS SDK for .NET v1: the Amazon.S3 API that CALBELIX.API.Amazon.S3 is written against, whose
// package is not served. It holds only the types and members that it calls, and hands each call on to the served
// AWSSDK.S3 (referenced under the alias v3). Setting: AWS_ENDPOINT_URL_S3 (e.g. http://127.0.0.1:4568) is the
// service URL, addressed path-style; without it the client goes to the service's default region, as v1 did.
extern alias v3;

using System;
using Amazon.S3.Model;
using V3 = v3::Amazon.S3;

namespace Amazon.S3
{
	public interface AmazonS3
	{
		ListBucketsResponse ListBuckets(ListBucketsRequest request);
		PutBucketResponse PutBucket(PutBucketRequest request);
		PutObjectResponse PutObject(PutObjectRequest request);
		GetObjectResponse GetObject(GetObjectRequest request);
		DeleteObjectResponse DeleteObject(DeleteObjectRequest request);
		ListObjectsResponse ListObjects(ListObjectsRequest request);
	}

	/// <summary>
	/// A service error, with the service's textual error code, e.g. "NoSuchKey".
	/// </summary>
	public class AmazonS3Exception : Exception
	{
		internal AmazonS3Exception(V3.AmazonS3Exception inner)
			: base(inner.Message, inner)
		{
			ErrorCode = inner.ErrorCode;
		}

		public string ErrorCode { get; private set; }
	}

	public class AmazonS3Client : AmazonS3
	{
		public AmazonS3Client(string awsAccessKeyId, string awsSecretAccessKey)
		{
			V3.AmazonS3Config config = new V3.AmazonS3Config();
			string endpoint = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3");
			if (string.IsNullOrEmpty(endpoint))
			{
				config.RegionEndpoint = global::Amazon.RegionEndpoint.USEast1;
			}
			else
			{
				config.ServiceURL = endpoint;
				config.ForcePathStyle = true;
			}
			client = new V3.AmazonS3Client(awsAccessKeyId, awsSecretAccessKey, config);
		}

		public ListBucketsResponse ListBuckets(ListBucketsRequest request)
		{
			return Call(() => new ListBucketsResponse(client.ListBuckets(new V3.Model.ListBucketsRequest())));
		}

		public PutBucketResponse PutBucket(PutBucketRequest request)
		{
			return Call(() => { client.PutBucket(new V3.Model.PutBucketRequest { BucketName = request.BucketName }); return new PutBucketResponse(); });
		}

		public PutObjectResponse PutObject(PutObjectRequest request)
		{
			return Call(() => { client.PutObject(request.request); return new PutObjectResponse(); });
		}

		public GetObjectResponse GetObject(GetObjectRequest request)
		{
			return Call(() => new GetObjectResponse(client.GetObject(request.request)));
		}

		public DeleteObjectResponse DeleteObject(DeleteObjectRequest request)
		{
			return Call(() => { client.DeleteObject(request.request); return new DeleteObjectResponse(); });
		}

		public ListObjectsResponse ListObjects(ListObjectsRequest request)
		{
			return Call(() => new ListObjectsResponse(client.ListObjects(new V3.Model.ListObjectsRequest
			{
				BucketName = request.BucketName,
				Prefix = request.Prefix,
				Marker = request.Marker
			})));
		}

		private static T Call<T>(Func<T> call)
		{
			try
			{
				return call();
			}
			catch (V3.AmazonS3Exception failure)
			{
				throw new AmazonS3Exception(failure);
			}
		}

		private readonly V3.AmazonS3Client client;
	}
}
