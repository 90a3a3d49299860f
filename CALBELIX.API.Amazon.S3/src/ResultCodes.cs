namespace CALBELIX.Tools.Foundations.Constants
{
	public static class ResultCodes
	{
		/// <summary>
		/// Win32 system error codes.
		/// </summary>
		public enum Win32
		{
			ERROR_SUCCESS = 0
		}
	}
}
