/*
 * Thin wrappers over System.IO that read or write a whole text file in a given encoding, read a
 * whole file as bytes, and get a file's length.
 */
namespace CALBELIX
{
	using System.IO;
	using System.Text;

	public static class FileSystem
	{
		public static class TextFile
		{
			public static string Read(string path, Encoding encoding)
			{
				return File.ReadAllText(path, encoding);
			}

			public static void Write(string path, string text, Encoding encoding)
			{
				File.WriteAllText(path, text, encoding);
			}
		}

		public static long GetFileSize(string path)
		{
			return new FileInfo(path).Length;
		}

		public static byte[] ReadFile(string path)
		{
			return File.ReadAllBytes(path);
		}
	}
}
