/*
 * Checks that StructConvert turns a packed struct into its exact bytes and back, and gives null
 * for an array that is too short. It also checks that strings are fitted into byte fields of fixed
 * length by cutting them or padding them with zeros.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace NetWork.Tests
{
	public class StructConvertTests
	{
		/// <summary>
		/// Laid out like MSG_CLIENT2LOGIN_AUTH_SYS: three uints and two 32-byte strings, 76 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		struct AuthMessage
		{
			public uint m_id;
			public uint dwGameTypeID;
			public uint m_iLoginType;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string dwAccName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string cPwdSession;
		}

		[Fact]
		public void StructComesBackFromItsBytes()
		{
			AuthMessage message = new AuthMessage();
			message.m_id = 5;
			message.dwGameTypeID = 1;
			message.m_iLoginType = 3;
			message.dwAccName = "player";
			message.cPwdSession = "secret";

			int size;
			byte[] bytes = StructConvert.StructToBytes(message, out size);
			// With Pack = 1 there is no padding: 3 × 4 + 2 × 32 = 76.
			Assert.Equal(76, size);
			Assert.Equal(76, bytes.Length);
			Assert.Equal(5u, BitConverter.ToUInt32(bytes, 0));
			// Offset 44 is the first byte of cPwdSession, after 12 bytes of uints and the 32-byte
			// dwAccName; s is the first letter of secret.
			Assert.Equal((byte)'s', bytes[44]);

			AuthMessage back = (AuthMessage)StructConvert.ByteToStruct(bytes, typeof(AuthMessage));
			// Assert.Equal on the struct compares each field's value, strings included.
			Assert.Equal(message, back);
			// An array of 75 bytes is one byte short of the struct and gives null.
			Assert.Null(StructConvert.ByteToStruct(new byte[75], typeof(AuthMessage)));
		}

		[Fact]
		public void FixedLengthStringsAreCutOrPadded()
		{
			byte[] bt = new byte[] { 9, 9, 9, 9 };
			StructConvert.FillBytes("abcdef", bt);
			// Text longer than the array is cut to the array's length; the shorter text below
			// zeroes the rest of the array, overwriting the earlier 9s.
			Assert.Equal(new byte[] { 97, 98, 99, 100 }, bt);
			StructConvert.FillBytes("ab", bt);
			Assert.Equal(new byte[] { 97, 98, 0, 0 }, bt);

			Assert.Equal(new byte[] { 97, 98, 99 }, StructConvert.CodeBytes("abcdef", 3));
			Assert.Equal(new byte[] { 97, 98, 0 }, StructConvert.CodeBytes("ab", 3));
			// null gives a zero-filled array of the length asked for.
			Assert.Equal(new byte[3], StructConvert.CodeBytes(null, 3));
		}
	}
}
