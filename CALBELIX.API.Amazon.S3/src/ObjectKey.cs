/*
 * Wraps an S3 object key and strips leading slashes, so "/a/b" and "a/b" both give "a/b".
 */
using System;

namespace CALBELIX.API.Amazon.S3
{
	public sealed class ObjectKey
	{
		#region Constructors

		public ObjectKey(string path)
		{
			key = path.TrimStart('/');
		}

		#endregion

		#region Methods

		public override string ToString()
		{
			return key;
		}

		#endregion

		private string key;
	}
}
