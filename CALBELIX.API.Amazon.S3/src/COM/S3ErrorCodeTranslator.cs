/*
 * Turns the error code string carried by an AmazonS3Exception into an int status for COM callers.
 * DesktopClient keeps one instance and calls Translate from each of its AmazonS3Exception
 * handlers. Known S3 codes map to the ErrorCode enum member of the same name. Any other code falls
 * back to the exception's HRESULT, so callers always receive a number.
 */
using System.Collections.Generic;
using Amazon.S3;
using System.Runtime.InteropServices;

namespace CALBELIX.API.Amazon.S3.COM
{
	/// <summary>
	/// Holds no state beyond the lookup table, which is built once in the constructor and only read
	/// after that.
	/// </summary>
	public class S3ErrorCodeTranslator
	{
		/// <summary>
		/// Fills the table once for the life of the translator, which means each DesktopClient
		/// builds it a single time in its own constructor.
		/// </summary>
		public S3ErrorCodeTranslator()
		{
			//Recommended way of communication with the host: through the following S3 error codes:
			//http://docs.amazonwebservices.com/AmazonS3/latest/API/index.html?ErrorResponses.html
			m_ErrorMap = new Dictionary<string, ErrorCode>();

			// Keys are compared by the dictionary's default comparer, which is exact and
			// case-sensitive, so "accessdenied" would not match this entry. Dictionary.Add throws
			// if a code is added twice, so a repeated entry would make construction fail.
			m_ErrorMap.Add("AccessDenied",						ErrorCode.AccessDenied);
			m_ErrorMap.Add("AccountProblem",					ErrorCode.AccountProblem);
			m_ErrorMap.Add("AmbiguousGrantByEmailAddress",		ErrorCode.AmbiguousGrantByEmailAddress);
			m_ErrorMap.Add("BadDigest",							ErrorCode.BadDigest);
			m_ErrorMap.Add("BucketAlreadyExists",				ErrorCode.BucketAlreadyExists);
			m_ErrorMap.Add("BucketAlreadyOwnedByYou",			ErrorCode.BucketAlreadyOwnedByYou);
			m_ErrorMap.Add("BucketNotEmpty",					ErrorCode.BucketNotEmpty);
			m_ErrorMap.Add("CredentialsNotSupported",			ErrorCode.CredentialsNotSupported);
			m_ErrorMap.Add("CrossLocationLoggingProhibited",	ErrorCode.CrossLocationLoggingProhibited);
			m_ErrorMap.Add("EntityTooSmall",					ErrorCode.EntityTooSmall);
			m_ErrorMap.Add("EntityTooLarge",					ErrorCode.EntityTooLarge);
			m_ErrorMap.Add("ExpiredToken",						ErrorCode.ExpiredToken);
			m_ErrorMap.Add("IncompleteBody",					ErrorCode.IncompleteBody);
			m_ErrorMap.Add("IncorrectNumberOfFilesInPostRequest",	ErrorCode.IncorrectNumberOfFilesInPostRequest);
			m_ErrorMap.Add("InlineDataTooLarge",				ErrorCode.InlineDataTooLarge);
			m_ErrorMap.Add("InternalError",						ErrorCode.InternalError);
			m_ErrorMap.Add("InvalidAccessKeyId",				ErrorCode.InvalidAccessKeyId);
			m_ErrorMap.Add("InvalidAddressingHeader",			ErrorCode.InvalidAddressingHeader);
			m_ErrorMap.Add("InvalidArgument",					ErrorCode.InvalidArgument);
			m_ErrorMap.Add("InvalidBucketName",					ErrorCode.InvalidBucketName);
			m_ErrorMap.Add("InvalidDigest",						ErrorCode.InvalidDigest);
			m_ErrorMap.Add("InvalidLocationConstraint",			ErrorCode.InvalidLocationConstraint);
			m_ErrorMap.Add("InvalidPayer",						ErrorCode.InvalidPayer);
			m_ErrorMap.Add("InvalidPolicyDocument",				ErrorCode.InvalidPolicyDocument);
			m_ErrorMap.Add("InvalidRange",						ErrorCode.InvalidRange);
			m_ErrorMap.Add("InvalidSecurity",					ErrorCode.InvalidSecurity);
			m_ErrorMap.Add("InvalidSOAPRequest",				ErrorCode.InvalidSOAPRequest);
			m_ErrorMap.Add("InvalidStorageClass",				ErrorCode.InvalidStorageClass);
			m_ErrorMap.Add("InvalidTargetBucketForLogging",		ErrorCode.InvalidTargetBucketForLogging);
			m_ErrorMap.Add("InvalidToken",						ErrorCode.InvalidToken);
			m_ErrorMap.Add("InvalidURI",						ErrorCode.InvalidURI);
			m_ErrorMap.Add("KeyTooLong",						ErrorCode.KeyTooLong);
			m_ErrorMap.Add("MalformedACLError",					ErrorCode.MalformedACLError);
			m_ErrorMap.Add("MalformedPOSTRequest",				ErrorCode.MalformedPOSTRequest);
			m_ErrorMap.Add("MalformedXML",						ErrorCode.MalformedXML);
			m_ErrorMap.Add("MaxMessageLengthExceeded",			ErrorCode.MaxMessageLengthExceeded);
			m_ErrorMap.Add("MaxPostPreDataLengthExceededError",	ErrorCode.MaxPostPreDataLengthExceededError);
			m_ErrorMap.Add("MetadataTooLarge",					ErrorCode.MetadataTooLarge);
			m_ErrorMap.Add("MethodNotAllowed",					ErrorCode.MethodNotAllowed);
			m_ErrorMap.Add("MissingAttachment",					ErrorCode.MissingAttachment);
			m_ErrorMap.Add("MissingContentLength",				ErrorCode.MissingContentLength);
			m_ErrorMap.Add("MissingRequestBodyError",			ErrorCode.MissingRequestBodyError);
			m_ErrorMap.Add("MissingSecurityElement",			ErrorCode.MissingSecurityElement);
			m_ErrorMap.Add("MissingSecurityHeader",				ErrorCode.MissingSecurityHeader);
			m_ErrorMap.Add("NoLoggingStatusForKey",				ErrorCode.NoLoggingStatusForKey);
			m_ErrorMap.Add("NoSuchBucket",						ErrorCode.NoSuchBucket);
			m_ErrorMap.Add("NoSuchKey",							ErrorCode.NoSuchKey);
			m_ErrorMap.Add("NotImplemented",					ErrorCode.NotImplemented);
			m_ErrorMap.Add("NotSignedUp",						ErrorCode.NotSignedUp);
			m_ErrorMap.Add("OperationAborted",					ErrorCode.OperationAborted);
			m_ErrorMap.Add("PermanentRedirect",					ErrorCode.PermanentRedirect);
			m_ErrorMap.Add("PreconditionFailed",				ErrorCode.PreconditionFailed);
			m_ErrorMap.Add("Redirect",							ErrorCode.Redirect);
			m_ErrorMap.Add("RequestIsNotMultiPartContent",		ErrorCode.RequestIsNotMultiPartContent);
			m_ErrorMap.Add("RequestTimeout",					ErrorCode.RequestTimeout);
			m_ErrorMap.Add("RequestTimeTooSkewed",				ErrorCode.RequestTimeTooSkewed);
			m_ErrorMap.Add("RequestTorrentOfBucketError",		ErrorCode.RequestTorrentOfBucketError);
			m_ErrorMap.Add("SignatureDoesNotMatch",				ErrorCode.SignatureDoesNotMatch);
			m_ErrorMap.Add("SlowDown",							ErrorCode.SlowDown);
			m_ErrorMap.Add("TemporaryRedirect",					ErrorCode.TemporaryRedirect);
			m_ErrorMap.Add("TokenRefreshRequired",				ErrorCode.TokenRefreshRequired);
			m_ErrorMap.Add("TooManyBuckets",					ErrorCode.TooManyBuckets);
			m_ErrorMap.Add("UnexpectedContent",					ErrorCode.UnexpectedContent);
			m_ErrorMap.Add("UnresolvableGrantByEmailAddress",	ErrorCode.UnresolvableGrantByEmailAddress);
			m_ErrorMap.Add("UserKeyMustBeSpecified",			ErrorCode.UserKeyMustBeSpecified);
		}

		/// <summary>
		/// Translate S3-specific exceptions into CALBELIX-specific ones
		/// </summary>
		/// <param name="s3e">
		/// The s3e argument object is the exception thrown by the underlying host (S3)
		/// </param>
		/// <returns>
		/// These error codes are sent to the client through a DispId COM exception
		/// </returns>
		public int Translate(AmazonS3Exception s3e)
		{
			// For example, an exception whose ErrorCode is "NoSuchKey" returns
			// (int)ErrorCode.NoSuchKey, while a code that is not in the table continues to the
			// fallback below.
			if(m_ErrorMap.ContainsKey(s3e.ErrorCode))
			{
				return (int)m_ErrorMap[s3e.ErrorCode];
			}

			// Codes without a table entry still produce a status: the runtime's HRESULT for the
			// exception object is returned, which keeps unknown S3 codes distinguishable from
			// Success.
			return Marshal.GetHRForException(s3e);
		}

		/// <summary>
		/// Maps each S3 error code string to its ErrorCode member, and is filled only by the
		/// constructor.
		/// </summary>
		private Dictionary<string, ErrorCode> m_ErrorMap;
	}
}
