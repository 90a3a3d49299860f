/*
 * xUnit builds a fresh instance per test, so each test has its own DesktopClient, a bucket with a
 * new random name and a temporary local file. The constructor's Init must return 0 before any test
 * body runs. Upload, and the GetMDTM test, write bytes into the temporary file and pass its open
 * OS handle, and Dispose deletes that file. Return codes are compared as ints: 0 for success, else
 * an ErrorCode value.
 */
using System;
using System.IO;
using System.Threading;
using CALBELIX.API.Amazon.S3;
using CALBELIX.API.Amazon.S3.COM;
using Xunit;

// Through DesktopClient as the COM host calls it, against the local S3 server (AWS_ENDPOINT_URL_S3).
public class AmazonS3Tests : IDisposable
{
	readonly DesktopClient client = new DesktopClient();
	/// <summary>
	/// The "N" format gives 32 lower-case hex digits, so the name is 41 characters of lower-case
	/// letters, digits and one hyphen, within S3's bucket naming rules.
	/// </summary>
	readonly string bucket = "calbelix-" + Guid.NewGuid().ToString("N");
	readonly string local = Path.GetTempFileName();

	public AmazonS3Tests()
	{
		Assert.Equal(0, client.Init(bucket, "S3RVER", "S3RVER"));
	}

	public void Dispose()
	{
		File.Delete(local);
	}

	int Upload(string remote, byte[] content)
	{
		File.WriteAllBytes(local, content);
		using (FileStream file = new FileStream(local, FileMode.Open, FileAccess.Read))
		{
			// The handle is valid only while the FileStream is open, so the call is made inside
			// the using block.
			return client.UploadFile(local, file.SafeFileHandle.DangerousGetHandle(), remote, (uint)Thread.CurrentThread.ManagedThreadId);
		}
	}

	string[] List(string folder)
	{
		string[] list;
		Assert.Equal(0, client.List(folder, out list));
		return list;
	}

	[Fact]
	public void InitMakesTheBucketAndAcceptsItOnceItExists()
	{
		Assert.Empty(List(""));
		Assert.Equal(0, new DesktopClient().Init(bucket, "S3RVER", "S3RVER"));
	}

	[Fact]
	public void InitWithAnUnknownAccessKeyIdGivesInvalidAccessKeyId()
	{
		Assert.Equal(unchecked((int)ErrorCode.InvalidAccessKeyId), new DesktopClient().Init(bucket, "UNKNOWN", "S3RVER"));
	}

	[Fact]
	public void ListGivesFoldersBeforeFilesAndLeavesOutDeeperKeysAndSiblings()
	{
		Assert.Equal(0, Upload("a/x.txt", new byte[] { 1 }));
		Assert.Equal(0, Upload("a/b/y.txt", new byte[] { 2 }));
		Assert.Equal(0, Upload("ab.txt", new byte[] { 3 }));

		// Entries are full keys: "a" and "a/" list the same folder, a deeper key shows only as its
		// subfolder "a/b/", and "ab.txt", which shares the prefix "a", is left out.
		Assert.Equal(new[] { "a/b/", "a/x.txt" }, List("a"));
		Assert.Equal(new[] { "a/", "ab.txt" }, List(""));
	}

	[Fact]
	public void CreateFolderMakesAMarkerForEachLevel()
	{
		// One call is expected to leave a marker key ending in "/" at each of the three levels.
		Assert.Equal(0, client.CreateFolder("a/b/c"));

		Assert.Equal(new[] { "a/" }, List(""));
		Assert.Equal(new[] { "a/b/" }, List("a/"));
		Assert.Equal(new[] { "a/b/c/" }, List("a/b/"));
	}

	[Fact]
	public void DeleteFolderIsRecursiveAndSparesSiblings()
	{
		Assert.Equal(0, Upload("a/b/y.txt", new byte[] { 1 }));
		Assert.Equal(0, Upload("a/x.txt", new byte[] { 2 }));
		Assert.Equal(0, Upload("ab.txt", new byte[] { 3 }));

		Assert.Equal(0, client.DeleteFolder("a"));

		Assert.Equal(new[] { "ab.txt" }, List(""));
	}

	[Fact]
	public void DeleteFileRemovesTheObject()
	{
		Assert.Equal(0, Upload("x.txt", new byte[] { 1 }));

		Assert.Equal(0, client.DeleteFile("x.txt"));

		Assert.Empty(List(""));
	}

	[Fact]
	public void UploadThenDownloadGivesTheSameBytesAndMakesParentFolders()
	{
		byte[] content = new byte[300000];
		new Random(1).NextBytes(content);
		Assert.Equal(0, Upload("x/y/z.bin", content));
		string downloaded = local + ".down";

		Assert.Equal(0, client.DownloadFile(downloaded, "x/y/z.bin", (uint)Thread.CurrentThread.ManagedThreadId));

		Assert.Equal(content, File.ReadAllBytes(downloaded));
		File.Delete(downloaded);
		Assert.Equal(new[] { "x/y/" }, List("x"));
	}

	[Fact]
	public void GetFileSizeGivesTheObjectsSize()
	{
		Assert.Equal(0, Upload("x.bin", new byte[12345]));
		long size;

		Assert.Equal(0, client.GetFileSize("x.bin", out size));

		Assert.Equal(12345, size);
	}

	[Fact]
	public void GetMDTMGivesTheLocalFilesLastWriteTimeElseLastModified()
	{
		File.WriteAllBytes(local, new byte[] { 1 });
		// The 500 ms part is expected to be dropped, so the time read back is 07:08:09.000.
		DateTime written = new DateTime(2020, 5, 6, 7, 8, 9, 500);
		File.SetLastWriteTime(local, written);
		using (FileStream file = new FileStream(local, FileMode.Open, FileAccess.Read))
		{
			Assert.Equal(0, client.UploadFile(local, file.SafeFileHandle.DangerousGetHandle(), "x.bin", 0xFFFFFFFF));
		}
		Assert.Equal(0, client.CreateFolder("a"));
		DateTime dt;

		Assert.Equal(0, client.GetMDTM("x.bin", out dt));
		Assert.Equal(written.AddMilliseconds(-500), dt);

		Assert.Equal(0, client.GetMDTM("a/", out dt));
		// A folder marker has no uploaded write time, so its time is checked against now within a
		// minute either way.
		Assert.InRange(dt, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
	}

	[Fact]
	public void DownloadOfAMissingKeyGivesNoSuchKey()
	{
		Assert.Equal(unchecked((int)ErrorCode.NoSuchKey), client.DownloadFile(local, "missing.txt", 0xFFFFFFFF));
	}
}
