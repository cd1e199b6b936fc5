/*
 * Checks that values written to the shared ByteWriteStream come back from ByteReadStream unchanged
 * and in the same order. It writes one value of each type, takes the bytes with PitchData, and
 * feeds them to SetReadData.
 */
using Xunit;

namespace NetWork.Tests
{
	public class ByteStreamTests
	{
		[Fact]
		public void WrittenMessageReadsBackInOrder()
		{
			ByteWriteStream writer = ByteWriteStream.Instance;
			writer.Write(4000000000u);
			writer.Write(-7);
			writer.Write(1.5f);
			writer.Write(-2.25);
			writer.Write("héllo");
			writer.Write(new byte[] { 1, 2, 3 }, 3);
			writer.Write((byte)200);
			byte[] data = writer.PitchData();
			// A second PitchData must give an empty array, so taking the data also empties the
			// shared writer before the next message.
			Assert.Empty(writer.PitchData());

			ByteReadStream reader = ByteReadStream.Instance;
			reader.SetReadData(data);
			uint u;
			int i;
			float f;
			double d;
			string s;
			byte[] bytes;
			byte b;
			reader.Read(out u);
			reader.Read(out i);
			reader.Read(out f);
			reader.Read(out d);
			reader.Read(out s);
			reader.Read(out bytes);
			reader.Read(out b);
			Assert.Equal(4000000000u, u);
			Assert.Equal(-7, i);
			Assert.Equal(1.5f, f);
			Assert.Equal(-2.25, d);
			Assert.Equal("héllo", s);
			Assert.Equal(new byte[] { 1, 2, 3 }, bytes);
			Assert.Equal(200, b);
		}
	}
}
