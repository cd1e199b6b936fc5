// A stand-in for the game's login and gate servers, which are not here: a plain server that lets
// NetDriver run. It is written on its own, with System.Net.Sockets and BinaryReader/BinaryWriter,
// so that it checks the wire format of src/ rather than repeating it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GameServer
{
	/// <summary>
	/// Listens on 127.0.0.1 on a login port and a gate port; each message is a 4-byte little-endian
	/// length, then a body whose first uint is a CLIENT_CATEGORY id.
	/// </summary>
	public class StandInServer
	{
		// The ids of src/CLIENT_CATEGORY.cs.
		private const uint CHECK_VERSION = 1;
		private const uint CHECK_VERSION_RESULT = 2;
		private const uint REGISGER_REQ = 3;
		private const uint REGISGER_RESULT = 4;
		private const uint AUTH_SYS = 5;
		private const uint AUTH_ACK = 6;
		private const uint AUTH_NACK = 7;
		private const uint GATEINFO_ACK = 8;
		private const uint GATEINFO_NACK = 9;
		private const uint GATE_AUTH_SYS = 10;
		private const uint GATE_AUTH_NACK = 11;
		private const uint KICK_USER_CMD = 12;
		private const uint MSG_SYS_NUM = 13;

		private class Account
		{
			public string m_password;
			public uint m_id;
			public uint m_type;
			public uint m_session;
		}

		private class Connection
		{
			public TcpClient m_client;
			public BinaryWriter m_writer;
			public bool m_gate;
			public Account m_account;
		}

		private readonly object m_lock = new object();
		private readonly Dictionary<string, Account> m_accounts = new Dictionary<string, Account>();
		private readonly List<Connection> m_connections = new List<Connection>();
		private readonly uint m_version;
		private readonly TcpListener m_loginListener;
		private readonly TcpListener m_gateListener;
		private uint m_lastSession;

		/// <summary>
		/// The gate's address that GATEINFO_ACK names.
		/// </summary>
		public string m_gateIp = "127.0.0.1";

		/// <summary>
		/// Port 0 lets the system pick; with hasGate false there is no gate and logins get GATEINFO_NACK.
		/// </summary>
		public StandInServer(uint version, int loginPort, int gatePort, bool hasGate)
		{
			m_version = version;
			m_loginListener = new TcpListener(IPAddress.Loopback, loginPort);
			if (hasGate)
			{
				m_gateListener = new TcpListener(IPAddress.Loopback, gatePort);
			}
		}

		public int LoginPort
		{
			get { return ((IPEndPoint)m_loginListener.LocalEndpoint).Port; }
		}

		public int GatePort
		{
			get { return m_gateListener == null ? 0 : ((IPEndPoint)m_gateListener.LocalEndpoint).Port; }
		}

		public void Start()
		{
			StartListener(m_loginListener, false);
			if (m_gateListener != null)
			{
				StartListener(m_gateListener, true);
			}
		}

		/// <summary>
		/// Closes the listeners and every connection.
		/// </summary>
		public void Stop()
		{
			m_loginListener.Stop();
			if (m_gateListener != null)
			{
				m_gateListener.Stop();
			}
			lock (m_lock)
			{
				foreach (Connection connection in m_connections)
				{
					connection.m_client.Close();
				}
				m_connections.Clear();
			}
		}

		private void StartListener(TcpListener listener, bool gate)
		{
			listener.Start();
			RunInBackground(() =>
			{
				try
				{
					while (true)
					{
						TcpClient client = listener.AcceptTcpClient();
						Connection connection = new Connection();
						connection.m_client = client;
						connection.m_writer = new BinaryWriter(client.GetStream());
						connection.m_gate = gate;
						lock (m_lock)
						{
							m_connections.Add(connection);
						}
						RunInBackground(() => Serve(connection));
					}
				}
				catch (SocketException)
				{
				}
				catch (ObjectDisposedException)
				{
				}
			});
		}

		private static void RunInBackground(ThreadStart start)
		{
			Thread thread = new Thread(start);
			thread.IsBackground = true;
			thread.Start();
		}

		private void Serve(Connection connection)
		{
			BinaryReader reader = new BinaryReader(connection.m_client.GetStream());
			try
			{
				while (true)
				{
					int length = reader.ReadInt32();
					byte[] body = reader.ReadBytes(length);
					if (body.Length < length)
					{
						break;
					}
					lock (m_lock)
					{
						Handle(connection, body);
					}
				}
			}
			catch (IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			lock (m_lock)
			{
				connection.m_account = null;
				m_connections.Remove(connection);
			}
			connection.m_client.Close();
		}

		private void Handle(Connection connection, byte[] body)
		{
			BinaryReader message = new BinaryReader(new MemoryStream(body));
			uint id = message.ReadUInt32();
			string port = connection.m_gate ? "gate" : "login";
			if (id == CHECK_VERSION)
			{
				uint version = message.ReadUInt32();
				Console.WriteLine("{0}: CHECK_VERSION {1}", port, version);
				Send(connection, CHECK_VERSION_RESULT, version == m_version ? 1u : 0u);
			}
			else if (!connection.m_gate && id == REGISGER_REQ)
			{
				uint type = message.ReadUInt32();
				string name = ReadText(message);
				string password = ReadText(message);
				Console.WriteLine("login: REGISGER_REQ {0}", name);
				uint result = name.Length == 0 ? 1u : m_accounts.ContainsKey(name) ? 2u : 0u;
				if (result == 0)
				{
					Account account = new Account();
					account.m_password = password;
					account.m_type = type;
					account.m_id = (uint)m_accounts.Count + 1;
					m_accounts.Add(name, account);
				}
				Send(connection, REGISGER_RESULT, type, result);
			}
			else if (!connection.m_gate && id == AUTH_SYS)
			{
				message.ReadUInt32();
				message.ReadUInt32();
				string name = ReadText(message);
				string password = ReadText(message);
				Console.WriteLine("login: AUTH_SYS {0}", name);
				Account account;
				if (!m_accounts.TryGetValue(name, out account))
				{
					Send(connection, AUTH_NACK, 0u, 1u);
				}
				else if (account.m_password != password)
				{
					Send(connection, AUTH_NACK, account.m_type, 2u);
				}
				else
				{
					Send(connection, AUTH_ACK, account.m_id);
					account.m_session = ++m_lastSession;
					if (m_gateListener == null)
					{
						Send(connection, GATEINFO_NACK, account.m_session, 1u);
					}
					else
					{
						MemoryStream gateInfo = new MemoryStream();
						BinaryWriter writer = new BinaryWriter(gateInfo);
						writer.Write(GATEINFO_ACK);
						writer.Write(account.m_id);
						writer.Write(account.m_session);
						writer.Write((uint)GatePort);
						writer.Write(FixedText(m_gateIp));
						SendBody(connection, gateInfo.ToArray());
					}
				}
			}
			else if (connection.m_gate && id == GATE_AUTH_SYS)
			{
				message.ReadUInt32();
				uint accountId = message.ReadUInt32();
				uint session = message.ReadUInt32();
				Console.WriteLine("gate: AUTH_SYS {0} {1}", accountId, session);
				Account account = null;
				foreach (Account known in m_accounts.Values)
				{
					if (known.m_id == accountId && known.m_session == session)
					{
						account = known;
					}
				}
				if (account == null)
				{
					Send(connection, GATE_AUTH_NACK, 1u);
					return;
				}
				foreach (Connection other in m_connections)
				{
					if (other.m_account == account)
					{
						other.m_account = null;
						Send(other, KICK_USER_CMD);
					}
				}
				connection.m_account = account;
			}
			else if (connection.m_gate && id >= MSG_SYS_NUM && connection.m_account != null)
			{
				Console.WriteLine("gate: game message {0}, {1} bytes", id, body.Length);
				SendBody(connection, body);
			}
		}

		/// <summary>
		/// A 32-byte text field: the text up to its first zero.
		/// </summary>
		private static string ReadText(BinaryReader message)
		{
			byte[] field = message.ReadBytes(32);
			int length = Array.IndexOf(field, (byte)0);
			return Encoding.UTF8.GetString(field, 0, length < 0 ? field.Length : length);
		}

		private static byte[] FixedText(string text)
		{
			byte[] field = new byte[32];
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			Array.Copy(bytes, field, Math.Min(bytes.Length, 31));
			return field;
		}

		private static void Send(Connection connection, params uint[] values)
		{
			MemoryStream body = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(body);
			foreach (uint value in values)
			{
				writer.Write(value);
			}
			SendBody(connection, body.ToArray());
		}

		private static void SendBody(Connection connection, byte[] body)
		{
			try
			{
				connection.m_writer.Write(body.Length);
				connection.m_writer.Write(body);
				connection.m_writer.Flush();
			}
			catch (IOException)
			{
			}
		}

		/// <summary>
		/// dotnet run --project stubs/GameServer -- loginPort gatePort version [gateIp]
		/// </summary>
		public static void Main(string[] args)
		{
			StandInServer server = new StandInServer(uint.Parse(args[2]), int.Parse(args[0]), int.Parse(args[1]), true);
			if (args.Length > 3)
			{
				server.m_gateIp = args[3];
			}
			server.Start();
			Console.WriteLine("login server on 127.0.0.1:{0}, gate server on 127.0.0.1:{1}, version {2}", server.LoginPort, server.GatePort, args[2]);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
