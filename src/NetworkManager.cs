/*
 * Binary encoding helpers for the network and file code. ByteWriteStream and ByteReadStream are
 * shared singletons that append or consume values at a moving position in one byte array, using
 * BitConverter's machine byte order and a four-byte count before strings and byte arrays.
 * StructConvert turns message structs into their marshaled bytes and back, which is how NetDriver
 * builds and parses packets. StreamFile reads and writes the same kinds of values to files named
 * relative to one static root path, storing strings as UTF-8 after a four-byte byte count.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;

public class ByteStream
{
	protected byte [] mData;
	protected int mPos;
}

#region ByteReadStream
public class ByteReadStream:ByteStream
{
	/// <summary>
	/// The length of ByteStream
	/// </summary>
	private int mLength;

	/// <summary>
	/// The instance of type ByteReadStream
	/// </summary>
	private static ByteReadStream msInstance;
	/// <summary>
	/// Created on first access; every caller shares this one instance, so SetReadData restarts the
	/// position for all of them.
	/// </summary>
	public static ByteReadStream Instance
	{
		get
		{
			if (msInstance == null)
			{
				msInstance = new ByteReadStream();
			}

			return msInstance;
		}
	}

	private ByteReadStream ()
	{
	}

	/// <summary>
	/// setting the data to be readed
	/// </summary>
	/// <param name="pData">input data</param>
	public void SetReadData(byte [] pData)
	{
		mData = pData;
		mPos = 0;
		// The Read methods do not check mLength, so reading past the end makes BitConverter or
		// Array.Copy throw.
		mLength = mData.Length;
	}

	#region read Method
	/// <summary>
	/// Read a unsigned integer
	/// </summary>
	/// <param name="value">returned value</param>
	public void Read(out uint value)
	{
		value = System.BitConverter.ToUInt32(mData, mPos);
		// Each read advances by the value's size, so values must be read in the order and types
		// they were written.
		mPos += sizeof(uint);
	}

	/// <summary>
	/// Read an interger
	/// </summary>
	/// <param name="value">returned value</param>
	public void Read(out int value)
	{
		value = System.BitConverter.ToInt32(mData, mPos);
		mPos += sizeof(int);
	}

	/// <summary>
	/// Read the float
	/// </summary>
	/// <param name="value">returned value</param>
	public void Read(out float value)
	{
		value = System.BitConverter.ToSingle(mData, mPos);
		mPos += sizeof(float);
	}

	/// <summary>
	/// Read the double value
	/// </summary>
	/// <param name="value">return value</param>
	public void Read(out double value)
	{
		value = System.BitConverter.ToDouble(mData, mPos);
		mPos += sizeof(double);
	}

	/// <summary>
	/// Read the string value
	/// </summary>
	/// <param name="str">return value</param>
	public void Read(out string str)
	{
		// Format: a uint char count, then two bytes per UTF-16 char; for "ab" the position
		// advances 4 + 2 × 2 = 8 bytes.
		str = "";
		uint length = 0;
		Read (out length);

		for (int i = 0; i < length; ++i)
		{
			str += System.BitConverter.ToChar(mData, mPos);
			mPos += sizeof(char);
		}
	}

	/// <summary>
	/// read the byte array
	/// </summary>
	/// <param name="bytes">the returned array</param>
	public void Read(out byte [] bytes)
	{
		uint len = 0;
		// The four-byte prefix is the byte count that ByteWriteStream.Write(byte[], int) writes
		// before the data.
		this.Read (out len);
		bytes = new byte[len];

		Array.Copy (mData, mPos, bytes, 0, len);

		mPos += (int)len;
	}

	/// <summary>
	/// read a byte value
	/// </summary>
	/// <param name="bt">output byte value</param>
	public void Read(out byte bt)
	{
		bt = mData [mPos++];
	}
	#endregion
}
#endregion ReadStream Class

#region ByteWriteStream
public class ByteWriteStream:ByteStream
{

	/// <summary>
	/// the instance of type ByteWriteStream
	/// </summary>
	/// <value>The instance.</value>
	private static ByteWriteStream msInstance;
	public static ByteWriteStream Instance
	{
		get
		{
			if (msInstance == null)
			{
				msInstance = new ByteWriteStream();
			}

			return msInstance;
		}
	}

	private ByteWriteStream()
	{
		// Starts with 1024 bytes; CheckLength enlarges the array only when a write would pass its
		// end.
		mData = new byte[1024];
		mPos = 0;
	}

	/// <summary>
	/// Checks the length.
	/// </summary>
	/// <param name="addLen">Body length.</param>
	private void CheckLength(int addLen)
	{
		if (addLen + mPos > mData.Length)
		{
			// Grows to exactly the needed size, keeping the bytes written so far; at position 1020
			// an 8-byte write makes a 1028-byte array.
			byte [] data = new byte[addLen + mPos];
			Array.Copy(mData, data, mPos);
			mData = data;
		}
	}

	/// <summary>
	/// Reset this instance.
	/// </summary>
	public void Reset()
	{
		// Rewinds without clearing; older bytes are overwritten by the next writes.
		mPos = 0;
	}

	/// <summary>
	/// extract the date form 0 
	/// </summary>
	/// <returns>The data.</returns>
	public byte [] PitchData()
	{
		// Returns a copy of the written bytes and rewinds, readying the shared instance for the
		// next message.
		byte [] ret = new byte[mPos];
		Array.Copy (mData, 0, ret, 0, mPos);
		mPos = 0;

		return ret;
	}

	#region write Method
	/// <summary>
	/// Write the specified unsigned interger.
	/// </summary>
	/// <param name="value">Value.</param>
	public void Write(uint value)
	{
		Write (BitConverter.GetBytes (value));
	}

	/// <summary>
	/// Write the specified integer.
	/// </summary>
	/// <param name="value">Value.</param>
	public void Write(int value)
	{
		Write (BitConverter.GetBytes (value));
	}

	/// <summary>
	/// Write the specified float value.
	/// </summary>
	/// <param name="value">Value.</param>
	public void Write(float value)
	{
		Write (BitConverter.GetBytes (value));
	}

	/// <summary>
	/// Write the specified double value.
	/// </summary>
	/// <param name="value">Value.</param>
	public void Write(double value)
	{
		Write (BitConverter.GetBytes(value));
	}

	/// <summary>
	/// Write the specified string and length value.
	/// </summary>
	/// <param name="str">Value.</param>
	public void Write(string str)
	{
		// Writes a uint char count then each char's two UTF-16 bytes, matching
		// ByteReadStream.Read(out string).
		uint length = (uint)str.Length;
		Write (length);

		for (int i = 0; i < str.Length; ++i)
		{
			Write(BitConverter.GetBytes(str[i]));
		}
	}

	/// <summary>
	/// Write the specified byte vaule.
	/// </summary>
	/// <param name="bt">Value.</param>
	public void Write(byte bt)
	{
		CheckLength (sizeof(byte));
		mData [mPos++] = bt;
	}

	/// <summary>
	/// Write the specified byte array and length value.
	/// </summary>
	/// <param name="bytes">Bytes.</param>
	/// <param name="length">Length.</param>
	public void Write(byte [] bytes, int length)
	{
		//+4 is length space
		CheckLength(length + sizeof(int));

		// A length above the array's size is clamped, so the prefix always matches the bytes
		// copied.
		if (length > bytes.Length)
		{
			length = bytes.Length;
		}

		// Resolves to Write(int), adding the four-byte prefix through the private Write(byte[]).
		Write (length);
		//write data to the mData from index mPos
		Array.Copy(bytes,0, mData, mPos, length);
		mPos += length;
	}

	/// <summary>
	/// Write the specified byte array value.
	/// </summary>
	/// <param name="bytes">Bytes.</param>
	private void Write(byte [] bytes)
	{
		int length = bytes.Length;
		CheckLength (length);

		//the array.copy it will make the mData.length is too many  
		Array.Copy (bytes, 0, mData, mPos, length);
		mPos += length;
	}
	#endregion
}
#endregion
#region Struct2Bytes Class
namespace NetWork
{
	public class StructConvert
	{
		/// <summary>
		/// fill a string into a array with specified length
		/// </summary>
		/// <param name="str">origin string value</param>
		/// <param name="bt">array to be filled</param>
		public static void FillBytes(string str, byte [] bt)
		{
			// Encoding.Default decides the bytes; the result is cut to bt's length and the rest
			// zero-filled, so "abc" into five bytes gives three encoded bytes then two zeros, and
			// a string that fills the array has no terminating zero.
			byte [] tmpBT = Encoding.Default.GetBytes(str);

			int strLen = tmpBT.Length;
			int btLen = bt.Length;
			//find the smallest length
			if (strLen > btLen)
			{
				strLen = btLen;
			}
			//fill the bt
			for(int i = 0; i < btLen; ++i)
			{
				if(i < strLen)
				{
					bt[i] = tmpBT[i];
				}else
				{
					bt[i] = 0;
				}
			}
		}
		
		/// <summary>
		/// Code the bytes.
		/// </summary>
		/// <returns>The bytes.</returns>
		/// <param name="str">String.</param>
		public static  byte[] CodeBytes(string str, int  len)
		{
			// Null and empty both yield len fill bytes.
			if (string.IsNullOrEmpty(str))
			{
				str = string.Empty;
			}
			byte[] bytes = new byte[len];
			byte[] strBytes = Encoding.Default.GetBytes(str);
			for (int i = 0; i < len ; i++)
			{
				bytes[i] = i < strBytes.Length ? strBytes[i] : _fillChar;
			}
			return bytes;
		}
		
		static Byte _fillChar = 0;

		/// <summary>
		/// Structs to bytes array.
		/// </summary>
		/// <returns>The to bytes.</returns>
		/// <param name="structobj">Structobj.</param>
		/// <param name="size">Size.</param>
		public static byte [] StructToBytes(object structobj, out int size)
		{
			// The marshaled size of the struct's layout sizes the buffer, the unmanaged copy and
			// the caller's packet length.
			size = Marshal.SizeOf (structobj);

			byte [] bytes = new byte[size];

			IntPtr structPtr = Marshal.AllocHGlobal (size);
			
			// fDeleteOld is false because the newly allocated memory holds no earlier structure.
			Marshal.StructureToPtr (structobj, structPtr, false);
			Marshal.Copy (structPtr, bytes, 0, size);
			Marshal.FreeHGlobal (structPtr);

			return bytes;
		}

		/// <summary>
		/// Bytes to struct object.
		/// </summary>
		/// <returns>The to struct.</returns>
		/// <param name="bytes">Bytes.</param>
		/// <param name="type">Type.</param>
		public static object ByteToStruct(byte [] bytes, Type type)
		{
			int size = Marshal.SizeOf (type);
			// Returns null when the input is shorter than the struct; longer input is accepted and
			// the extra bytes ignored.
			if(size > bytes.Length)
			{
				return null;
			}
			IntPtr structPtr = Marshal.AllocHGlobal(size);
			Marshal.Copy(bytes, 0, structPtr, size);
			object structObj = Marshal.PtrToStructure(structPtr, type);
			Marshal.FreeHGlobal(structPtr);
			return structObj;
		}
	}
}
#endregion


/// <summary>
/// Holds at most one open FileStream per instance, in read ("r") or write ("w") mode; typed Read
/// and Write calls are ignored when the mode does not match.
/// </summary>
public class StreamFile
{
	
	private int mOffset;
	private FileStream mFileStream;
	/// <summary>
	/// Shared by all instances; names are appended by plain concatenation, so it must end with a
	/// separator unless names start with one.
	/// </summary>
	private static string mPath;
	private string mMode = "";
	
	public StreamFile()
	{
	}
	
	/// <summary>
	/// The finalizer closes any stream still open.
	/// </summary>
	~StreamFile()
	{
		Close();
	}
	
	public static void SetRootPath(string path)
	{
		mPath = path;
	}
	
	/// <summary>
	/// 移除文件
	/// </summary>
	/// <param name="fileName"></param>
	public static void RemoveFile(string fileName)
	{
		if(File.Exists(mPath + fileName))
		{
			File.Delete(mPath + fileName);
		}
	}
	
	/// <summary>
	/// 通过下路径获取此路径下的所有文件
	/// </summary>
	/// <param name="addPath"></param>
	/// <returns></returns>
	public static string[] GetAllFileInPath(string addPath)
	{
		// Lists only file names, without directories or paths, directly inside the folder; returns
		// null when the folder is missing or holds no files.
		DirectoryInfo direct = new DirectoryInfo(  mPath  + addPath );
		if (!direct.Exists)
		{
			return null;
		}
		List<string> nameArr = null;
		FileSystemInfo[] fileInfos = direct.GetFileSystemInfos();
		if (fileInfos.Length > 0)
		{
			nameArr = new List<string>();
			foreach (FileSystemInfo fileSysInfo in fileInfos)
			{
				FileInfo file = fileSysInfo as FileInfo;
				if (file != null)
				{
					nameArr.Add(file.Name);
				}
			}
		}
		if ( nameArr != null && nameArr.Count > 0)
		{
			return nameArr.ToArray();
		}
		return null;
	}
	
	public bool HasFile(string name)
	{
		FileInfo info = new FileInfo(mPath + name);
		return info.Exists;
	}
	
	/// <summary>
	/// 创建文件
	/// </summary>
	/// <param name="name"></param>
	/// <returns></returns>
	public bool CreateFile(string name)
	{
		FileInfo fi = new FileInfo(mPath + name);
		// An existing file is left as is and counts as success; a missing one is created empty and
		// closed at once.
		if (!fi.Exists)
		{
			FileStream fs = fi.Create();
			if(fs == null)
			{
				return false;
			}
			
			fs.Close();
			fs.Dispose();
			fs = null;
		}
		
		return true;
	}
	
	/// <summary>
	/// 打开文件
	/// </summary>
	/// <param name="name"></param>
	/// <param name="mode"></param>
	/// <returns></returns>
	public bool Open(string name , string mode)
	{
		// Opening again closes the previous stream first.
		if (mFileStream != null)
		{
			Close();
		}
		
		FileInfo info = new FileInfo(mPath + name);
		if(!info.Exists)
		{
			return false;
		}
		
		if (mode == "r")
		{
			mFileStream = info.OpenRead();
		}
		else if(mode == "w")
		{
			// "w" truncates the file to zero length and needs it to exist already, as CreateFile
			// ensures; any other mode leaves the stream null and returns false.
			mFileStream = info.Open(FileMode.Truncate, FileAccess.Write);
		}
		
		if(mFileStream == null)
		{
			return false;
		}
		
		mMode = mode;
		mOffset = 0;
		
		return true;
	}
	
	public int GetDataSize()
	{
		// Requires an open stream.
		return (int)mFileStream.Length;
	}
	
	/// <summary>
	/// 写入byte数组
	/// </summary>
	/// <param name="bytes"></param>
	public void Write(byte[] bytes)
	{
		// Every typed write ends here, so in any mode but "w" they do nothing.
		if (  mMode != "w")
		{
			return;
		}
		mFileStream.Write(bytes, 0, bytes.Length);
		mOffset += bytes.Length;
	}
	
	/// <summary>
	/// 写入bollean值
	/// </summary>
	/// <param name="bl"></param>
	public void Write(bool bl)
	{
		if (  mMode != "w")
		{
			return;
		}
		
		// Stored as a four-byte int, 1 or 0.
		int n = bl?1:0;
		Write(n);
	}
	
	/// <summary>
	/// 写入整数
	/// </summary>
	/// <param name="n"></param>
	public void Write(int n)
	{
		byte[] bytes = BitConverter.GetBytes(n);
		Write(bytes);
	}
	
	/// <summary>
	/// 写入无符号整数
	/// </summary>
	/// <param name="un"></param>
	public void Write(uint un)
	{
		byte[]bytes = BitConverter.GetBytes(un);
		Write(bytes);
	}
	
	/// <summary>
	/// 写入浮点型
	/// </summary>
	/// <param name="f"></param>
	public void Write(float f)
	{
		byte[] bytes = BitConverter.GetBytes(f);
		Write(bytes);
	}
	
	/// <summary>
	/// 写入字符串
	/// </summary>
	/// <param name="str"></param>
	public void Write(string str)
	{
		// Stored as a four-byte UTF-8 byte count followed by the bytes, so non-ASCII text takes
		// more bytes than chars.
		byte[] bytes = Encoding.UTF8.GetBytes(str);
		
		Write(bytes.Length);
		Write(bytes);
	}
	
	/// <summary>
	/// 读取byte数组
	/// </summary>
	/// <param name="bytes"></param>
	public void Read(byte [] bytes)
	{
		// In any mode but "r" the buffer is left unchanged, so the typed reads return zero values
		// from their new arrays.
		if (  mMode != "r")
		{
			return;
		}
		mFileStream.Read(bytes, 0, bytes.Length);
		mOffset += bytes.Length;
	}
	
	/// <summary>
	/// 读取bool值
	/// </summary>
	/// <param name="bl"></param>
	public void Read(out bool bl)
	{
		int n = 0;
		Read(out n);
		// Only a stored 1 reads as true; any other value is false.
		if(n == 1)
		{
			bl = true;
		}else
		{
			bl = false;
		}
	}
	
	/// <summary>
	/// 读取整数
	/// </summary>
	/// <param name="n"></param>
	public void Read(out int n )
	{
		byte[] bytes = new byte[4];
		Read(bytes);
		n = System.BitConverter.ToInt32(bytes, 0);
	}
	
	/// <summary>
	/// 读取无符号整数
	/// </summary>
	/// <param name="un"></param>
	public void Read(out uint un)
	{
		byte[] bytes = new byte[4];
		Read(bytes);
		un = System.BitConverter.ToUInt32(bytes, 0);
	}
	
	/// <summary>
	/// 读取浮点型
	/// </summary>
	/// <param name="f"></param>
	public void Read(out float f)
	{
		byte[] bytes = new byte[4];
		Read(bytes);
		f = System.BitConverter.ToSingle(bytes, 0);
	}

	public void Read(out string str)
	{
		int length = 0;
		// Reads the byte count written by Write(string), then exactly that many bytes.
		Read(out length);
		byte[] bytes = new byte[length];
		Read(bytes);
		str = Encoding.UTF8.GetString(bytes);
	}
	
	/// <summary>
	/// 关闭文件
	/// </summary>
	public void Close()
	{
		// Can be called repeatedly; the null check skips a stream already closed.
		if (mFileStream != null)
		{
			mFileStream.Close();
			mFileStream.Dispose();
			mFileStream = null;
		}
	}
}
