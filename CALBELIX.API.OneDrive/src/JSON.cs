namespace CALBELIX
{
	using Newtonsoft.Json;

	/// <summary>
	/// JSON text to and from objects, with property names as they stand in the types.
	/// </summary>
	public static class JSON
	{
		public static string Serialize(object value)
		{
			return JsonConvert.SerializeObject(value);
		}

		public static T Deserialize<T>(string json)
		{
			return JsonConvert.DeserializeObject<T>(json);
		}
	}
}
