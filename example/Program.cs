using System;
using System.Diagnostics;
using System.Threading;
using NetWork;

namespace Example
{
	/// <summary>
	/// A NetDriver as the game uses it: it prints each event, checks the version on the login server,
	/// logs in, sends one game message on the gate and prints its echo.
	/// dotnet run --project example -- loginIp loginPort version account password
	/// </summary>
	class ExampleDriver : NetDriver
	{
		private const uint GAME_MESSAGE = 100;

		/// <summary>
		/// -1 while the example runs, then its exit code.
		/// </summary>
		public int m_exitCode = -1;
		public bool m_onGate;

		private void Print(string name)
		{
			Console.WriteLine(name);
		}

		private void Fail(string name)
		{
			Console.WriteLine("failed: " + name);
			m_exitCode = 1;
		}

		public override void OnStartConnectLoginServer() { Print("OnStartConnectLoginServer"); }
		public override void OnConnectLoginServerSucessful() { Print("OnConnectLoginServerSucessful"); ReqCheckVersion(); }
		public override void OnCheckVersionSucessful() { Print("OnCheckVersionSucessful"); Login(); }
		public override void OnStartLogin() { Print("OnStartLogin"); }
		public override void OnLoginSucessful() { Print("OnLoginSucessful, account id " + GetAccID()); }
		public override void OnGetGateInfoSucessful() { Print("OnGetGateInfoSucessful"); }
		public override void OnStartConnectGateServer() { Print("OnStartConnectGateServer"); }
		public override void OnConnectGateServerSucessful() { Print("OnConnectGateServerSucessful"); m_onGate = true; }
		public override void OnStartCheckGateData() { Print("OnStartCheckGateData"); }
		public override void OnStartReconnect() { Print("OnStartReconnect"); }
		public override void OnConnectFailed() { Fail("OnConnectFailed"); }
		public override void OnCheckVersionFailed() { Fail("OnCheckVersionFailed"); }
		public override void OnLoginFailed(uint dwErrorCode) { Fail("OnLoginFailed " + dwErrorCode); }
		public override void OnRegisterFailed(uint errorCode) { Fail("OnRegisterFailed " + errorCode); }
		public override void OnGetGateInfoFailed() { Fail("OnGetGateInfoFailed"); }
		public override void OnCheckGateFailed() { Fail("OnCheckGateFailed"); }
		public override void OnKickPlayer() { Fail("OnKickPlayer"); }
		public override void OnLostConnect() { Fail("OnLostConnect"); }

		/// <summary>
		/// Sends a game message: its id, then a string.
		/// </summary>
		public void SendGameMessage(string text)
		{
			ByteWriteStream.Instance.Write(GAME_MESSAGE);
			ByteWriteStream.Instance.Write(text);
			byte[] data = ByteWriteStream.Instance.PitchData();
			SendMessage(data, data.Length);
		}

		public override void HandleServerMsg(uint msgID, byte[] pData, int nSize)
		{
			uint id;
			string text;
			ByteReadStream.Instance.SetReadData(pData);
			ByteReadStream.Instance.Read(out id);
			ByteReadStream.Instance.Read(out text);
			Console.WriteLine("echo of game message " + id + ": " + text);
			m_exitCode = 0;
		}

		static int Main(string[] args)
		{
			ExampleDriver driver = new ExampleDriver();
			try
			{
				driver.mLoginIp = args[0];
				driver.mLoginPort = int.Parse(args[1]);
				driver.Init();
				driver.SetVersion(uint.Parse(args[2]));
				driver.SetAccountInfo(1, args[3], args[4]);
				driver.Connect();

				bool sent = false;
				Stopwatch watch = Stopwatch.StartNew();
				while (driver.m_exitCode < 0)
				{
					if (watch.Elapsed.TotalSeconds > 10)
					{
						driver.Fail("no answer in 10 s");
						break;
					}
					driver.Service();
					// The gate auth is queued once OnConnectGateServerSucessful returns, so the message goes after it.
					if (driver.m_onGate && !sent)
					{
						driver.SendGameMessage("hello from " + args[3]);
						sent = true;
					}
					Thread.Sleep(10);
				}
				if (driver.m_exitCode == 0)
				{
					driver.Disconnect();
				}
				return driver.m_exitCode;
			}
			finally
			{
				driver.Release();
			}
		}
	}
}
