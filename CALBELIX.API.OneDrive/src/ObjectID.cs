/*
 * Parses and rebuilds dotted object ids of the form "type.user.resource", where a two-part
 * "folder.user" id names the drive root and has no resource. Non-root ids expose their third part
 * as a ResourceID. ToString rebuilds them through FormatID, so the user part of a parsed id is
 * replaced by the one derived from the resource.
 */
namespace CALBELIX.API.OneDrive
{
	using System;
	
	public sealed class ObjectID
	{
		private const int object_type_index = 0;
		private const int user_id_index = 1;
		private const int resource_id_index = 2;
		
		public static class Type
		{
			public const string folder = "folder";
			public const string file = "file";
		}
		
		private string type;
		private string user_id;
		private string resource_id;
		
		/// <summary>
		/// Example: "folder.abc" is a root; "file.abc.X!1" keeps resource "X!1"; "file.abc" or any
		/// id with four or more parts throws ArgumentException.
		/// </summary>
		public ObjectID(string id)
		{
			string[] components = id.Split('.');
			
			if (2 > components.Length)
			{
				throw new ArgumentException("Invalid object identifier format is provided.", "id");
			}
			
			this.type = components[object_type_index];
			this.user_id = components[user_id_index];
			
			if (IsOneDriveRoot(components))
			{
				this.resource_id = string.Empty;
			}
			else if (3 == components.Length)
			{
				this.resource_id = components[resource_id_index];
			}
			else
			{
				throw new ArgumentException("Invalid object identifier format is provided.", "id");
			}
		}
		
		/// <summary>
		/// Builds the dotted id from the type and the resource, then parses it with the string
		/// constructor, so both constructors set the fields the same way.
		/// </summary>
		public ObjectID(string type, ResourceID resource)
			:
		this(FormatID(type, resource))
		{
		}
		
		public bool IsRoot()
		{
			return string.IsNullOrEmpty(this.resource_id);
		}
		
		public string GetUserID()
		{
			return this.user_id;
		}
		
		public ResourceID GetResourceID()
		{
			if (IsRoot())
			{
				throw new InvalidOperationException("Root object has no resource identifier.");
			}
			
			return new ResourceID(this.resource_id);
		}
		
		/// <summary>
		/// Example: "file.xyz.ABC!5" prints as "file.0abc.ABC!5", since the user part comes from
		/// the resource's bearer.
		/// </summary>
		public override string ToString()
		{
			if (IsRoot())
			{
				return string.Format("{0}.{1}", this.type, this.user_id);
			}
			else
			{
				return FormatID(this.type, GetResourceID());
			}
		}
		
		private static string FormatID(string type, ResourceID resource)
		{
			string user_id = resource.GetUserID();
			string resource_id = resource.ToString();
			return string.Format("{0}.{1}.{2}", type, user_id, resource_id);
		}
		
		/// <summary>
		/// Only a two-part id whose type is exactly "folder" counts as the root.
		/// </summary>
		private static bool IsOneDriveRoot(string[] components)
		{
			if ((2 == components.Length) && (Type.folder == components[object_type_index]))
			{
				return true;
			}
			else
			{
				return false;
			}
		}
	}
}
