/*
 * A subclass of NetDriver that records each callback by name in m_events, adding the error code
 * for failures that carry one, and copies each game message into m_messages. Its own callbacks
 * chain the login: a successful connect to the login server asks for the version check, and a
 * passed check starts Login. The constructor sets the address, version and account; the test then
 * calls Connect and moves the driver forward only through WaitFor and WaitUntil.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace NetWork.Tests
{
	/// <summary>
	/// A NetDriver as the game uses it: it records each event, checks the version once on the login
	/// server, logs in after it, and keeps every game message that reaches HandleServerMsg.
	/// </summary>
	class TestDriver : NetDriver
	{
		public readonly List<string> m_events = new List<string>();
		public readonly List<byte[]> m_messages = new List<byte[]>();

		/// <summary>
		/// Init comes after the address fields and before SetVersion and SetAccountInfo, the same
		/// order the example program uses; the account type is always 1.
		/// </summary>
		public TestDriver(int loginPort, uint version, string account, string password)
		{
			mLoginIp = "127.0.0.1";
			mLoginPort = loginPort;
			Init();
			SetVersion(version);
			SetAccountInfo(1, account, password);
		}

		public override void OnLostConnect() { m_events.Add(nameof(OnLostConnect)); }
		public override void OnStartConnectLoginServer() { m_events.Add(nameof(OnStartConnectLoginServer)); }
		/// <summary>
		/// Login is called only from OnCheckVersionSucessful, so a refused version never reaches a
		/// login.
		/// </summary>
		public override void OnConnectLoginServerSucessful() { m_events.Add(nameof(OnConnectLoginServerSucessful)); ReqCheckVersion(); }
		public override void OnCheckVersionSucessful() { m_events.Add(nameof(OnCheckVersionSucessful)); Login(); }
		public override void OnCheckVersionFailed() { m_events.Add(nameof(OnCheckVersionFailed)); }
		public override void OnStartLogin() { m_events.Add(nameof(OnStartLogin)); }
		public override void OnLoginSucessful() { m_events.Add(nameof(OnLoginSucessful)); }
		/// <summary>
		/// The error code is part of the event name, so a test can wait for one exact failure, such
		/// as OnLoginFailed 2.
		/// </summary>
		public override void OnLoginFailed(uint dwErrorCode) { m_events.Add(nameof(OnLoginFailed) + " " + dwErrorCode); }
		public override void OnRegisterFailed(uint errorCode) { m_events.Add(nameof(OnRegisterFailed) + " " + errorCode); }
		public override void OnGetGateInfoSucessful() { m_events.Add(nameof(OnGetGateInfoSucessful)); }
		public override void OnGetGateInfoFailed() { m_events.Add(nameof(OnGetGateInfoFailed)); }
		public override void OnStartConnectGateServer() { m_events.Add(nameof(OnStartConnectGateServer)); }
		public override void OnConnectGateServerSucessful() { m_events.Add(nameof(OnConnectGateServerSucessful)); }
		public override void OnStartCheckGateData() { m_events.Add(nameof(OnStartCheckGateData)); }
		public override void OnCheckGateFailed() { m_events.Add(nameof(OnCheckGateFailed)); }
		public override void OnStartReconnect() { m_events.Add(nameof(OnStartReconnect)); }
		public override void OnConnectFailed() { m_events.Add(nameof(OnConnectFailed)); }
		public override void OnKickPlayer() { m_events.Add(nameof(OnKickPlayer)); }

		public override void HandleServerMsg(uint msgID, byte[] pData, int nSize)
		{
			// Only the first nSize bytes are kept, in an array of its own, so each entry has
			// exactly the message's length for the comparisons in the tests.
			byte[] message = new byte[nSize];
			Array.Copy(pData, message, nSize);
			m_messages.Add(message);
		}

		/// <summary>
		/// Calls Service() until the event is raised, 10 s at most.
		/// </summary>
		public void WaitFor(string name)
		{
			WaitUntil(() => m_events.Contains(name), name);
		}

		/// <summary>
		/// The condition is checked before each Service call, so the wait returns at once if it
		/// already holds. The 2 ms sleep keeps the loop from spinning.
		/// </summary>
		public void WaitUntil(Func<bool> done, string what)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!done())
			{
				// On timeout, the failure message lists every event raised so far, which shows how
				// far the driver got.
				Assert.True(watch.Elapsed.TotalSeconds < 10, "no " + what + " after: " + string.Join(", ", m_events));
				Service();
				Thread.Sleep(2);
			}
		}
	}
}
