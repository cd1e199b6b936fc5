/*
 * Fixed-layout message structs for the client, login and gate exchange; each one marshals to a
 * byte image that opens with a uint m_id. Sequential layout with Pack = 1 keeps the fields in
 * declared order without padding.
 */
using System.Runtime.InteropServices;
namespace NetWork
{
	#region Gate2Client
	[StructLayout (LayoutKind.Sequential, Pack = 1)]
	struct MSG_CLIENT2LOGIN_AUTH_SYS
	{
		public uint m_id;
		public uint dwGameTypeID;
		public uint m_iLoginType;
		/// <summary>
		/// ByValTStr with SizeConst 32 stores the text inline in a 32-character buffer and
		/// truncates longer strings to 31 characters plus a null. With single-byte characters this
		/// struct is 3 x 4 + 32 + 32 = 76 bytes.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string dwAccName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string cPwdSession;
	}
	
	[StructLayout (LayoutKind.Sequential, Pack = 1)]
	struct MSG_CLIENT2LOGIN_AUTH_ACK {
		public uint m_id;
		public uint dwAccID;
	}
	[StructLayout (LayoutKind.Sequential, Pack = 1)]
	struct MSG_CLIENT2LOGIN_AUTH_NACK {
		public uint m_id;
		public uint dwAccountType;
		public uint dwErrorCode;
	}
	#endregion
	#region Gate2Login
	[StructLayout (LayoutKind.Sequential, Pack = 1)]
	struct MSG_CLIENT2LOGIN_GATEINFO_ACK {
		public uint m_id;
		public uint dwAccID;
		public uint dwSessionID;
		public uint dwPort;
		/// <summary>
		/// Four uints and the 32-byte text make 48 bytes.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string cIp;
	}
	[StructLayout (LayoutKind.Sequential, Pack = 1)]
	struct MSG_CLIENT2LOGIN_GATEINFO_NACK {
		public uint m_id;
		public uint dwSessionID;
		public uint dwErrorCode;
	}
	#endregion


	#region Client2Login
	
	/// <summary>
	/// Without a StructLayout attribute, C# still lays out structs sequentially, and these fields
	/// need no padding.
	/// </summary>
	struct MSG_CLIENT2LOGIN_REGISGER_REQ {
		public uint m_id;
		public uint dwAccountType;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string AccName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string cPwdSession;
	}
	
	[StructLayout (LayoutKind.Sequential, Pack = 1)]
	struct MSG_CLIENT2LOGIN_REGISGER_RESULT {
		public uint m_id;
		public uint dwAccountType;
		public uint dwResult;
	}
	#endregion



	#region Client2Gate
	// 版本检查
	struct MSG_CLIENT2GATE_CHECK_VERSION {
		public uint m_id;
		public uint m_Version;
	}

	struct MSG_GATE2CLIENT_CHECK_VERSION_RESULT {
		public uint m_id;
		public uint m_result;
	}

	
	[StructLayout (LayoutKind.Sequential, Pack = 1)]
	struct MSG_CLIENT2GATE_AUTH_SYS {
		public uint m_id;
		public uint dwGameTypeID;
		public uint dwAccID;
		public uint dwSessionID;
	}

	[StructLayout (LayoutKind.Sequential, Pack = 1)]
	struct MSG_CLIENT2GATE_AUTH_NACK {
		public uint m_id;
		public uint dwErrorCode;
	}
	#endregion

}
