/*
 * Drives a client's two-stage session: it opens a NetSocket to the login server, logs in (falling
 * back to registration), receives the gate server's address, then replaces the socket with one
 * connected to that gate and authenticates there with the account and session ids the login server
 * handed out. NetSocket calls back into OnConnect, OnReceiveMsg and the other NetCallBack methods
 * only from inside NetSocket.Update, so Service must be called regularly for anything to progress.
 * The caller sets mLoginIp, mLoginPort and the account info, calls Connect, then calls Login once
 * OnConnectLoginServerSucessful fires. Each stage is reported through empty virtual On* hooks
 * meant to be overridden.
 */
using System.Net.NetworkInformation;

namespace NetWork
{
	public class NetDriver : NetCallBack
	{
		/// <summary>
		/// The single live connection; it is replaced by Connect and when gate info arrives, and is
		/// null before Connect, after Release and after OnConnectedAbort.
		/// </summary>
		private NetSocket m_netSocket;


		/// <summary>
		/// Tells OnConnect which server the current socket was opened to, so the same callback
		/// either just reports the login connection or starts gate authentication.
		/// </summary>
		private enum ServerMachine
		{
			ELoginServer,
			EGateServer
		};
		
		private ServerMachine m_ServerMachine;
		
		/// <summary>
		/// Account id, taken first from the login acknowledgement and then overwritten by the
		/// gate-info reply; sent to the gate in its authentication message.
		/// </summary>
		private uint m_dwAccID;
		private uint m_dwSessionID;
		
		private uint m_Version;
		
		protected string m_account;
		protected string m_password;
		protected uint m_dwAccountType;
		
		/// <summary>
		/// Endpoint used by Connect for the login server; it must be set before Connect is called.
		/// </summary>
		public string mLoginIp;
		public int mLoginPort;
		
		/// <summary>
		/// deconstruct function
		/// </summary>
		~NetDriver()
		{
			// The finalizer releases the socket as well, stopping its worker loops and closing it.
			Release();
		}
		
		/// <summary>
		/// init the member
		/// </summary>
		public void Init()
		{
			// Starts in the login stage with no connection; Connect creates the socket.
			m_ServerMachine = ServerMachine.ELoginServer;
			m_netSocket = null;
		}
		
		/// <summary>
		/// set Account Info
		/// </summary>
		/// <param name="dwAccountType"></param>
		/// <param name="account"></param>
		/// <param name="password"></param>
		public void SetAccountInfo(uint dwAccountType, string account, string password)
		{
			m_account = account;
			m_password = password;
			m_dwAccountType = dwAccountType;
		}

		
		/// <summary>
		/// release operation
		/// </summary>
		public void Release()
		{
			// Can be called more than once: after the first call the socket is null and the
			// release is skipped.
			if (m_netSocket != null)
			{
				m_netSocket.Release();
			}
			m_netSocket = null;
		}
		
		/// <summary>
		/// the func that set the version of client
		/// </summary>
		/// <param name="uVersion">U version.</param>
		public void SetVersion(uint uVersion)
		{
			m_Version = uVersion;
		}


		/// <summary>
		/// Req the check version.
		/// </summary>
		public void ReqCheckVersion()
		{
			#region req check version
			
			// seting the data
			MSG_CLIENT2GATE_CHECK_VERSION reqCheckVersion = new MSG_CLIENT2GATE_CHECK_VERSION();
			reqCheckVersion.m_id = (uint)CLIENT_CATEGORY.CLIENT2GATE_CHECK_VERSION; 
			
			reqCheckVersion.m_Version = m_Version;
			
			//send data to server
			int size = 0;
			// StructToBytes marshals the struct into its unmanaged layout, and size is that
			// marshaled size; SendPacket then puts a four-byte length in front before queuing it.
			byte [] bytes = StructConvert.StructToBytes(reqCheckVersion, out size);
			// Needs a socket from Connect; SendPacket drops the packet without error if the socket
			// is not connected yet.
			m_netSocket.SendPacket(bytes, size);
			
			#endregion
		}
		
		/// <summary>
		/// req connect to server;
		/// </summary>
		public void Connect()
		{
			// The state is reset to the login stage so the coming OnConnect only reports the login
			// connection instead of sending gate authentication.
			OnStartConnectLoginServer();
			m_ServerMachine = ServerMachine.ELoginServer;
			
			if (m_netSocket != null)
			{
				m_netSocket.Release();
			}
			
			m_netSocket = new NetSocket();
			// The callback must be set before the connection completes, because Update checks for
			// a callback before each notification.
			m_netSocket.SetReceiveCallBack(this);
			// Only starts an asynchronous attempt; success or failure is reported later through
			// OnConnect or OnConnectedFailed when Service runs.
			m_netSocket.Connect(mLoginIp, mLoginPort);
		}
		
		/// <summary>
		/// connect server over and receive data now
		/// </summary>
		public void Service()
		{
			// Pumps the socket on the caller's thread: connection changes and every complete
			// received message reach this driver's callbacks from inside this call.
			if (m_netSocket != null)
			{
				m_netSocket.Update();
			}
		}


		/// <summary>
		/// Login this instance.
		/// </summary>
		public void Login()
		{
			OnStartLogin();
			#region login
			// setting the data and send
			
			MSG_CLIENT2LOGIN_AUTH_SYS loginMsg = new MSG_CLIENT2LOGIN_AUTH_SYS();
			
			loginMsg.m_id = (uint)CLIENT_CATEGORY.CLIENT2LOGIN_AUTH_SYS;
			loginMsg.m_iLoginType = m_dwAccountType;
			// The game type id is fixed at 1 here and in the gate authentication message.
			loginMsg.dwGameTypeID = 1;
			loginMsg.dwAccName = m_account;
			loginMsg.cPwdSession = m_password;
			
			// send data 
			int size = 0;
			byte[] bytes = StructConvert.StructToBytes(loginMsg, out size);
			
			m_netSocket.SendPacket(bytes, size);
			#endregion
		}
		
		/// <summary>
		/// Register this instance.
		/// </summary>
		public void Register()
		{
			#region register


			// The struct is filled field by field without new, then marshaled like the other
			// requests.
			MSG_CLIENT2LOGIN_REGISGER_REQ regMsg;
			regMsg.m_id =(uint)CLIENT_CATEGORY.CLIENT2LOGIN_REGISGER_REQ;
			regMsg.AccName = m_account;
			regMsg.cPwdSession = m_password;
			regMsg.dwAccountType = m_dwAccountType;
			
			int size = 0;
			byte [] bytes = StructConvert.StructToBytes(regMsg, out size);
			m_netSocket.SendPacket(bytes, size);
			#endregion
			
		}
		
		/// <summary>
		/// Raises the connect event.
		/// </summary>
		public void OnConnect()
		{
			// At most one branch runs per connection, because m_ServerMachine changes only in
			// Init, Connect and the gate-info branch of OnReceiveMsg.
			if (m_ServerMachine == ServerMachine.ELoginServer)
			{
				OnConnectLoginServerSucessful();
			}
			
			if (m_ServerMachine == ServerMachine.EGateServer)
			{
				OnConnectGateServerSucessful();
				OnStartCheckGateData();
				// On the gate connection the client authenticates with the account and session ids
				// saved from the gate-info reply.
				MSG_CLIENT2GATE_AUTH_SYS gateAuthMsg;
				gateAuthMsg = new MSG_CLIENT2GATE_AUTH_SYS();
				gateAuthMsg.m_id = (uint)CLIENT_CATEGORY.CLIENT2GATE_AUTH_SYS;
				gateAuthMsg.dwAccID = m_dwAccID;
				gateAuthMsg.dwSessionID = m_dwSessionID;
				gateAuthMsg.dwGameTypeID = 1;
				int size = 0;
				byte [] bytes = StructConvert.StructToBytes(gateAuthMsg, out size);
				
				m_netSocket.SendPacket(bytes, size);
			}
		}

		/// <summary>
		/// disconnected the netdriver
		/// </summary>
		public void Disconnect()
		{
			// Only shuts the socket down; it neither releases it nor calls any hook itself.
			m_netSocket.Disconnect();
		}
		
		/// <summary>
		/// Raises the disconnect event.
		/// </summary>
		public void OnDisConnect()
		{
			OnLostConnect();
		}
		
		/// <summary>
		/// Raises the connected failed event.
		/// </summary>
		public void OnConnectedFailed()
		{
			OnConnectFailed();
		}
		
		/// <summary>
		/// try to reconnect to server
		/// </summary>
		public void ReConnect()
		{
			OnStartReconnect();
			// Reconnects to the current socket's endpoint, which after the gate switch is the gate
			// server; m_ServerMachine is unchanged, so OnConnect repeats that stage.
			m_netSocket.ReConnect();
		}
		
		/// <summary>
		/// Raises the connected abort event.
		/// </summary>
		public void OnConnectedAbort()
		{
			m_netSocket.Release();
			m_netSocket = null;
		}
		
		/// <summary>
		/// virtual func that for subclass to extend it
		/// </summary>
		/// <param name="msgID">Message I.</param>
		/// <param name="pData">P data.</param>
		/// <param name="nSize">N size.</param>
		public virtual void HandleServerMsg(uint msgID, byte [] pData, int nSize)
		{
			
		}
		
		/// <summary>
		/// Sends the message.
		/// </summary>
		/// <param name="pData">P data.</param>
		/// <param name="nSize">N size.</param>
		public void SendMessage(byte[] pData, int nSize)
		{
			m_netSocket.SendPacket(pData, nSize);
		}

		#region Message Process

		/// <summary>
		/// Called from NetSocket.Update for each complete message; pData starts with the four-byte
		/// category id and is a reused buffer that may be longer than nSize, so handlers must use
		/// it before returning.
		/// </summary>
		public void OnReceiveMsg(byte[] pData, int nSize)
		{
			//已经确保消息长度不小于4
			uint id = System.BitConverter.ToUInt32(pData, 0);
			
			switch((CLIENT_CATEGORY)id)
			{
				//检查版本
				case CLIENT_CATEGORY.GATE2CLIENT_CHECK_VERSION_RESULT:
				
					MSG_GATE2CLIENT_CHECK_VERSION_RESULT gate2ClientCheckVersionResult = (MSG_GATE2CLIENT_CHECK_VERSION_RESULT)StructConvert.ByteToStruct(pData, typeof(MSG_GATE2CLIENT_CHECK_VERSION_RESULT));
					
					
					// A result of 0 means the version was rejected; any other value is success.
					if (gate2ClientCheckVersionResult.m_result == 0)
					{
						OnCheckVersionFailed();
					}
					else
					{
						OnCheckVersionSucessful();
					}
				break;
				
				case CLIENT_CATEGORY.CLIENT2LOGIN_AUTH_ACK:
				
					MSG_CLIENT2LOGIN_AUTH_ACK loginok = (MSG_CLIENT2LOGIN_AUTH_ACK)StructConvert.ByteToStruct (pData, typeof(MSG_CLIENT2LOGIN_AUTH_ACK));
					m_dwAccID = loginok.dwAccID;
					
					OnLoginSucessful();
				//Login success
				break;
				
				// A refusal whose dwAccountType is 0 triggers registration with the stored
				// credentials, and a successful registration result calls Login again, so a new
				// account goes login, register, login.
				case CLIENT_CATEGORY.CLIENT2LOGIN_AUTH_NACK:

					MSG_CLIENT2LOGIN_AUTH_NACK loginNotOk = (MSG_CLIENT2LOGIN_AUTH_NACK)StructConvert.ByteToStruct (pData, typeof(MSG_CLIENT2LOGIN_AUTH_NACK));

					if(loginNotOk.dwAccountType == 0)
					{
						Register();
					}else
					{
						OnLoginFailed(loginNotOk.dwErrorCode);
					}
				break;
				// register result

				case CLIENT_CATEGORY.CLIENT2LOGIN_REGISGER_RESULT:

					MSG_CLIENT2LOGIN_REGISGER_RESULT regResult = (MSG_CLIENT2LOGIN_REGISGER_RESULT)StructConvert.ByteToStruct (pData, typeof(MSG_CLIENT2LOGIN_REGISGER_RESULT));
					
					// Here 0 is success, unlike the version check where 0 means failure.
					if(regResult.dwResult == 0)
					{
						this.Login();
					}else
					{
						OnRegisterFailed(regResult.dwResult);
					}
				break;
				
				// The login socket is released, which also clears its callback, so any further
				// messages still buffered on it are consumed without delivery; a new socket is
				// then connected to the gate address from this reply.
				case CLIENT_CATEGORY.CLIENT2LOGIN_GATEINFO_ACK:
				//请求图服务器成功
				MSG_CLIENT2LOGIN_GATEINFO_ACK gateInfo = (MSG_CLIENT2LOGIN_GATEINFO_ACK)StructConvert.ByteToStruct(pData, typeof(MSG_CLIENT2LOGIN_GATEINFO_ACK));
				
				m_dwAccID = gateInfo.dwAccID;
				m_dwSessionID = gateInfo.dwSessionID;
				
				m_netSocket.Release();
				
				OnGetGateInfoSucessful();
				
				OnStartConnectGateServer();
				m_netSocket = new NetSocket();
				
				m_netSocket.SetReceiveCallBack(this);
				
				// The stage must change before the connection completes so the next OnConnect
				// sends gate authentication.
				m_ServerMachine = ServerMachine.EGateServer;
				
				
				m_netSocket.Connect(gateInfo.cIp, (int)gateInfo.dwPort);
				break;
				
				case CLIENT_CATEGORY.CLIENT2LOGIN_GATEINFO_NACK:
				// get gate machine fail
				OnGetGateInfoFailed();
				break;
				
				case CLIENT_CATEGORY.CLIENT2GATE_AUTH_NACK:
				OnCheckGateFailed();
				break;
				
				case CLIENT_CATEGORY.CLIENT2GATE_KICK_USER_CMD:
				OnKickPlayer();
				break;
				
				// Unrecognized ids go to HandleServerMsg with the whole message, id included.
				default:
				this.HandleServerMsg(id, pData, nSize);
				break;
			}
		}

		#endregion
		#region Method
		public string GetMac()
		{
			string mac = "";
			foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()
				        )
			{
				if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
				{
					continue;
				}
				// An adapter whose Description equals "en0" wins at once; otherwise the first
				// non-loopback adapter with a non-empty address string is used, and "" is returned
				// when none has one.
				if (adapter.Description == "en0")
				{
					mac = adapter.GetPhysicalAddress().ToString();
					break;
				}
				mac = adapter.GetPhysicalAddress().ToString();
				if (mac != "")
				{
					break;
				}
			}

			return mac;
		}
		
		/// <summary>
		/// Gets the account chara identifier.
		/// </summary>
		/// <returns>The account chara identifier.</returns>
		public uint GetAccID()
		{
			return m_dwAccID;
			
		}
		
		/// <summary>
		/// Determines whether is connect this instance.
		/// </summary>
		/// <returns>The connect.</returns>
		public bool IsConnect()
		{
			// False both when no socket exists and when the socket reports it is not connected.
			return (m_netSocket != null && m_netSocket.IsConnect());
		}
		
		//回调函数
		/// <summary>
		/// Raises the lost connect event.
		/// </summary>
		public virtual void OnLostConnect(){}
		
		/// <summary>
		/// Raises the start connect login server event.
		/// </summary>
		public virtual void OnStartConnectLoginServer(){}
		
		/// <summary>
		/// Raises the connect login server sucessful event.
		/// </summary>
		public virtual void OnConnectLoginServerSucessful(){}
		
		/// <summary>
		/// Raises the check version sucessful event.
		/// </summary>
		public virtual void OnCheckVersionSucessful(){}
		
		/// <summary>
		/// Raises the check version failed event.
		/// </summary>
		public virtual void OnCheckVersionFailed(){}
		
		/// <summary>
		/// Raises the start login event.
		/// </summary>
		public virtual void OnStartLogin(){}
		
		/// <summary>
		/// Raises the login sucessful event.
		/// </summary>
		public virtual void OnLoginSucessful(){}
		
		/// <summary>
		/// Raises the login failed event.
		/// </summary>
		public virtual void OnLoginFailed(uint dwErrorCode){}
					
		/// <summary>
		/// Raises the gets the gate info sucessful event.
		/// </summary>
		public virtual void OnGetGateInfoSucessful(){}
		
		/// <summary>
		/// Raises the gets the gate info failed event.
		/// </summary>
		public virtual void OnGetGateInfoFailed(){}
		
		/// <summary>
		/// Raises the start connect gate server event.
		/// </summary>
		public virtual void OnStartConnectGateServer(){}
		
		/// <summary>
		/// Raises the connect gate server sucessful event.
		/// </summary>
		public virtual void OnConnectGateServerSucessful(){}
		
		/// <summary>
		/// Raises the start check gate data event.
		/// </summary>
		public virtual void OnStartCheckGateData(){}
		
		/// <summary>
		/// Raises the check gate sucessful event.
		/// </summary>
		public virtual void OnCheckGateSucessful(){}
		
		/// <summary>
		/// Raises the check gate failed event.
		/// </summary>
		public virtual void OnCheckGateFailed(){}
		
		/// <summary>
		/// Raises the start reconnect event.
		/// </summary>
		public virtual void OnStartReconnect(){}
		
		/// <summary>
		/// Raises the connect failed event.
		/// </summary>
		public virtual void OnConnectFailed(){}
		
		/// <summary>
		/// Raises the keck player event.
		/// </summary>
		public virtual void OnKickPlayer(){}

		public virtual void OnRegisterFailed(uint errorCode)
		{
			
		}

		#endregion
	}
}
