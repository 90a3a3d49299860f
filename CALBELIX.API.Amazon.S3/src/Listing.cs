/*
 * Holds one directory level returned by REST.QueryListing, with direct subfolder marker objects
 * and direct file objects in separate lists.
 */
using System.Collections.Generic;
using Amazon.S3.Model;

namespace CALBELIX.API.Amazon.S3
{
	public sealed class Listing
	{
		#region Constructors

		public Listing()
		{
			this.folders = new List<S3Object>();
			this.files = new List<S3Object>();
		}
		#endregion

		#region Properties

		public List<S3Object> folders
		{
			get;
			private set;
		}

		public List<S3Object> files
		{
			get;
			private set;
		}

		#endregion
	}
}
