/*
 * Runs TestDriver against StandInServer instances on ports that the system picks. The tests cover
 * the full path from login to gate, the refusal events, a missing server or gate, a second login
 * kicking the first, and losing and regaining the gate connection. Each test adds its servers and
 * drivers to the two lists, so Dispose releases every driver and stops every server even after a
 * failed assertion. The drivers move forward only inside WaitFor and WaitUntil, which call Service
 * on the test thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using GameServer;
using Xunit;

namespace NetWork.Tests
{
	/// <summary>
	/// NetDriver against the stand-in login and gate servers, on ports that the system picks.
	/// </summary>
	public class NetDriverTests : IDisposable
	{
		/// <summary>
		/// Every server started here expects this version, so a driver sending VERSION + 1 gets
		/// CHECK_VERSION_RESULT 0.
		/// </summary>
		private const uint VERSION = 3;
		private readonly List<TestDriver> m_drivers = new List<TestDriver>();
		private readonly List<StandInServer> m_servers = new List<StandInServer>();

		public void Dispose()
		{
			foreach (TestDriver driver in m_drivers)
			{
				driver.Release();
			}
			foreach (StandInServer server in m_servers)
			{
				server.Stop();
			}
		}

		/// <summary>
		/// Ports 0 and 0 let the system pick both; tests read them back through LoginPort after
		/// Start.
		/// </summary>
		private StandInServer StartServer(bool hasGate)
		{
			StandInServer server = new StandInServer(VERSION, 0, 0, hasGate);
			server.Start();
			m_servers.Add(server);
			return server;
		}

		/// <summary>
		/// The driver is added to the list before Connect, so Dispose still releases it if Connect
		/// or a later wait throws.
		/// </summary>
		private TestDriver Connect(int loginPort, uint version, string account, string password)
		{
			TestDriver driver = new TestDriver(loginPort, version, account, password);
			m_drivers.Add(driver);
			driver.Connect();
			return driver;
		}

		/// <summary>
		/// Every account uses the password secret, so a later login with the same name matches the
		/// account that the first login made.
		/// </summary>
		private TestDriver ConnectToGate(StandInServer server, string account)
		{
			TestDriver driver = Connect(server.LoginPort, VERSION, account, "secret");
			driver.WaitFor(nameof(NetDriver.OnConnectGateServerSucessful));
			return driver;
		}

		/// <summary>
		/// The first 4 bytes hold id in the machine's byte order, and each later byte is id + i cut
		/// to a byte, so different messages differ. For example, id 100 and size 8 give
		/// 100,0,0,0,104,105,106,107. size must be at least 4.
		/// </summary>
		private static byte[] GameMessage(uint id, int size)
		{
			byte[] message = new byte[size];
			BitConverter.GetBytes(id).CopyTo(message, 0);
			for (int i = 4; i < size; ++i)
			{
				message[i] = (byte)(id + i);
			}
			return message;
		}

		/// <summary>
		/// Sends a game message and waits for its echo; the first echo tells that the gate has bound the driver.
		/// </summary>
		private static void Echo(TestDriver driver, byte[] message)
		{
			// The count is taken before sending, so only a newly arrived message ends the wait.
			int count = driver.m_messages.Count;
			driver.SendMessage(message, message.Length);
			driver.WaitUntil(() => driver.m_messages.Count > count, "echo");
		}

		[Fact]
		public void NewAccountGoesTheWholeWayAndGameMessagesComeBack()
		{
			StandInServer server = StartServer(true);
			TestDriver driver = ConnectToGate(server, "newbie");
			// The whole event order is compared, so adding, dropping or reordering a callback on
			// this path makes the test fail.
			Assert.Equal(new[]
			{
				"OnStartConnectLoginServer", "OnConnectLoginServerSucessful", "OnCheckVersionSucessful",
				"OnStartLogin", "OnStartLogin", "OnLoginSucessful", "OnGetGateInfoSucessful",
				"OnStartConnectGateServer", "OnConnectGateServerSucessful", "OnStartCheckGateData",
			}, driver.m_events);
			Assert.Equal(1u, driver.GetAccID());

			// The first frame ends 2 bytes short of the 1024-byte receive ring, so the next length field
			// wraps, and a later body wraps too; the last message is over 1024 bytes.
			List<byte[]> sent = new List<byte[]>();
			sent.Add(GameMessage(100, 1018));
			for (uint id = 101; id < 111; ++id)
			{
				sent.Add(GameMessage(id, 100));
			}
			sent.Add(GameMessage(111, 3000));
			foreach (byte[] message in sent)
			{
				Echo(driver, message);
			}
			// Assert.Equal compares the lists element by element and each array by content, so
			// every echo must match its sent bytes, in the same order.
			Assert.Equal(sent, driver.m_messages);
			Assert.True(driver.IsConnect());
		}

		[Fact]
		public void RefusedVersionPasswordAndNameRaiseTheirEvents()
		{
			StandInServer server = StartServer(true);
			// Version 4 against a server that expects 3 is refused at CHECK_VERSION.
			Connect(server.LoginPort, VERSION + 1, "player", "secret").WaitFor("OnCheckVersionFailed");

			ConnectToGate(server, "player");
			Connect(server.LoginPort, VERSION, "player", "wrong").WaitFor("OnLoginFailed 2");
			Connect(server.LoginPort, VERSION, "", "secret").WaitFor("OnRegisterFailed 1");
		}

		[Fact]
		public void MissingServerOrGateRaisesItsEvent()
		{
			// Binding to port 0 and stopping the listener at once gives a port with nothing
			// listening, so the connect fails.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int freePort = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			Connect(freePort, VERSION, "player", "secret").WaitFor("OnConnectFailed");

			StandInServer server = StartServer(false);
			// A server built with hasGate false answers a good login with GATEINFO_NACK.
			Connect(server.LoginPort, VERSION, "player", "secret").WaitFor("OnGetGateInfoFailed");
		}

		[Fact]
		public void SecondLoginKicksTheFirstAndReplacesItsSession()
		{
			StandInServer server = StartServer(true);
			TestDriver first = ConnectToGate(server, "player");
			// An echo proves that the gate has bound first to its account, so the second gate
			// login finds it and sends it KICK_USER_CMD.
			Echo(first, GameMessage(100, 8));
			ConnectToGate(server, "player");
			first.WaitFor("OnKickPlayer");

			first.Disconnect();
			first.WaitFor("OnLostConnect");
			first.ReConnect();
			first.WaitFor("OnCheckGateFailed");
		}

		[Fact]
		public void DisconnectLosesTheConnectionAndReConnectGetsItBack()
		{
			StandInServer server = StartServer(true);
			TestDriver driver = ConnectToGate(server, "player");
			Echo(driver, GameMessage(100, 8));

			driver.Disconnect();
			driver.WaitFor("OnLostConnect");
			Assert.False(driver.IsConnect());

			// Clearing the events first lets the check below show that ReConnect raises
			// OnStartReconnect at once, before any Service call.
			driver.m_events.Clear();
			driver.ReConnect();
			Assert.Equal(new[] { "OnStartReconnect" }, driver.m_events);
			driver.WaitFor("OnConnectGateServerSucessful");
			// Echo returns only after the gate has bound the reconnected driver again.
			Echo(driver, GameMessage(101, 8));
		}

		[Fact]
		public void ServerClosingLosesTheConnection()
		{
			StandInServer server = StartServer(true);
			TestDriver driver = ConnectToGate(server, "player");
			Echo(driver, GameMessage(100, 8));

			// Stop closes every connection on the server side, and the driver reports this as a
			// lost connection during a later Service.
			server.Stop();
			driver.WaitFor("OnLostConnect");
			Assert.False(driver.IsConnect());
		}

		[Fact]
		public void GetMacSkipsTheLoopback()
		{
			NetDriver driver = new NetDriver();
			try
			{
				// GetMac is checked only when the machine has an adapter that is not loopback; it
				// must then give something other than twelve zeros.
				foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
				{
					if (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
					{
						Assert.NotEqual("000000000000", driver.GetMac());
						break;
					}
				}
			}
			finally
			{
				driver.Release();
			}
		}
	}
}
