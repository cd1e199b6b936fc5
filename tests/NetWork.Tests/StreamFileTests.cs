/*
 * Tests StreamFile on a fresh temporary folder for each test. The constructor sets that folder as
 * the static root path, and Dispose deletes it with its contents. The root ends in a slash and
 * holds one empty subfolder named empty. One test writes one value of each type, reads them back
 * and checks the byte counts; the other lists, opens and removes files.
 */
using System;
using System.IO;
using Xunit;

namespace NetWork.Tests
{
	public class StreamFileTests : IDisposable
	{
		private string m_root;

		public StreamFileTests()
		{
			// A Guid in N format gives a unique folder name. The trailing slash lets m_root + name
			// form a path, as the next line does.
			m_root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(m_root + "empty");
			StreamFile.SetRootPath(m_root);
		}

		public void Dispose()
		{
			Directory.Delete(m_root, true);
		}

		[Fact]
		public void ValuesWrittenToAFileReadBack()
		{
			StreamFile file = new StreamFile();
			Assert.False(file.HasFile("save.dat"));
			Assert.True(file.CreateFile("save.dat"));
			Assert.True(file.HasFile("save.dat"));

			Assert.True(file.Open("save.dat", "w"));
			file.Write(new byte[] { 1, 2 });
			file.Write(true);
			file.Write(-5);
			file.Write(4000000000u);
			file.Write(0.75f);
			file.Write("name");
			file.Write("名字");
			file.Close();

			Assert.True(file.Open("save.dat", "r"));
			// The sum counts 2 raw bytes, then 4 each for the bool, the int, the uint and the
			// float, a 4-byte field before each string, 4 bytes of name, and 6 bytes of 名字 in
			// UTF-8: 36 in all.
			Assert.Equal(2 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 6, file.GetDataSize());
			// This write is on a file opened with r; the size must still be 36 after it, as the
			// check after the reads shows.
			file.Write(7);
			byte[] bytes = new byte[2];
			bool bl;
			int n;
			uint un;
			float f;
			string str;
			file.Read(bytes);
			file.Read(out bl);
			file.Read(out n);
			file.Read(out un);
			file.Read(out f);
			file.Read(out str);
			string chinese;
			file.Read(out chinese);
			Assert.Equal(36, file.GetDataSize());
			file.Close();
			Assert.Equal(new byte[] { 1, 2 }, bytes);
			Assert.True(bl);
			Assert.Equal(-5, n);
			Assert.Equal(4000000000u, un);
			Assert.Equal(0.75f, f);
			Assert.Equal("name", str);
			Assert.Equal("名字", chinese);

			// Writing again replaces the whole file.
			Assert.True(file.Open("save.dat", "w"));
			file.Write(9);
			file.Close();
			Assert.True(file.Open("save.dat", "r"));
			Assert.Equal(4, file.GetDataSize());
			file.Close();
		}

		[Fact]
		public void FilesAreListedAndRemoved()
		{
			StreamFile file = new StreamFile();
			Assert.False(file.Open("missing.dat", "r"));
			file.CreateFile("a.dat");
			file.CreateFile("b.dat");

			// An empty path lists the root itself. Names come without folders, and the subfolder
			// is not listed. They are sorted because the test does not rely on the listing order.
			string[] names = StreamFile.GetAllFileInPath("");
			Array.Sort(names);
			Assert.Equal(new[] { "a.dat", "b.dat" }, names);
			// A folder with no files gives null, not an empty array.
			Assert.Null(StreamFile.GetAllFileInPath("empty"));

			StreamFile.RemoveFile("a.dat");
			Assert.False(file.HasFile("a.dat"));
			Assert.Equal(new[] { "b.dat" }, StreamFile.GetAllFileInPath(""));
		}
	}
}
