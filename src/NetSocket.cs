/*
 * Implements a length-framed TCP client with two background threads: callers queue packets with
 * SendPacket, a send thread drains the queue to the socket, and a receive thread appends raw bytes
 * to a ring buffer. Each packet is preceded by a four-byte length written by
 * SendMsgBuffer.WriteMsg, and incoming data is split the same way by RecvMsgBuffer.PeekMsg. All
 * callbacks run on whichever thread calls Update, which turns connection changes into OnConnect,
 * OnConnectedFailed or OnDisConnect and delivers every complete message in order. Each buffer is
 * guarded by a lock on itself, and a semaphore wakes the send thread when data is queued.
 */
using System.Net.Sockets;
using System.Threading;
using System;


#region thead
namespace NetWork
{
	/// <summary>
	/// Runs OnExcute repeatedly on a dedicated thread until Stop clears the flag; the loop has no
	/// wait of its own, so each OnExcute call decides whether the thread blocks.
	/// </summary>
	class BaseThread
	{
		private bool m_bIsRun;
		private Thread m_hThread;
		
		public void Start()
		{
			m_hThread =  new Thread(new ThreadStart(Run));
			// The flag is set before the thread starts so Run does not see false and exit at once.
			m_bIsRun = true;
			m_hThread.Start();
		}

		public void Stop()
		{
			if (m_hThread == null)
			{
				return;
			}
			
			// Stop neither joins nor interrupts: the thread exits only after the current OnExcute
			// returns and the loop rechecks the flag.
			m_bIsRun = false;
			//网络线程不需要等待结束
		}

		public bool IsStoped()
		{
			// Requires Start first, since the thread reference is null until then.
			return (m_hThread.ThreadState == ThreadState.Stopped);
		}

		public virtual void OnExcute(){}
		
		private void Run()
		{
			while (m_bIsRun)
			{
				OnExcute();
			}
		}
	}

	class SendThread : BaseThread
	{
		private NetSocket m_NetSocket;

		
		public SendThread(NetSocket ns)
		{
			m_NetSocket = ns;
		}

		public override void OnExcute()
		{
			m_NetSocket.SendBuffDataToServer();
		}
	}

	class ReceiveThread : BaseThread
	{
		private NetSocket m_NetSocket;
		
		
		public ReceiveThread(NetSocket ns)
		{
			m_NetSocket= ns;
		}
		
		public override void OnExcute()
		{
			// Each call performs one blocking Receive when connected and returns at once
			// otherwise, so this thread polls until a connection exists.
			m_NetSocket.RecvBufferDataFromServer();
		}

	}
}
#endregion
#region CirculateByte Array
namespace NetWork
{
	/// <summary>
	/// Ring buffer: valid data runs from m_nStartPos for m_nSize bytes, wrapping past the end of
	/// m_pData, and m_nEndPos is the next write position; when start equals end, the size tells
	/// full from empty.
	/// </summary>
	class CirculateByteArray
	{
		protected byte [] m_pData;
		
		/// <summary>
		/// 循环buffer的操作标志
		/// </summary>
		protected int m_nStartPos;
		/// <summary>
		/// 循环buffer的操作标志
		/// </summary>
		protected int m_nEndPos;
		/// <summary>
		/// 循环buffer的“实际使用的大小”
		/// </summary>
		protected int m_nSize;
		/// <summary>
		/// 循环buffer的容量
		/// </summary>
		protected int m_nCapacity;

		protected CirculateByteArray(int nCapacity)
		{
			m_nSize = 0;
			m_nStartPos = 0;
			m_nEndPos = 0;
			m_nCapacity = nCapacity;
			m_pData = new byte [nCapacity];
		}

		/// <summary>
		/// 写入一段数据
		/// </summary>
		/// <param name="bytes">字节数组</param>
		/// <param name="length">写的长度</param>
		public void Write(byte[] bytes, int length)
		{
			// Grows before writing so the data always fits. With 1000 bytes held in 1024 and a
			// 100-byte write, the new capacity is 1000 + (100/4 + 4) * 4 = 1116.
			if (length + m_nSize > m_nCapacity)
			{
				ResetData(m_nSize + ((length/4) + 4)*4);
			}

			if (m_nEndPos < m_nStartPos || m_nCapacity - m_nEndPos >= length)
			{
				// m_nEndPos指向可写入的位置，从0开始
				System.Array.Copy(bytes, 0, m_pData, m_nEndPos, length);
				m_nEndPos += length;
				m_nEndPos %= m_nCapacity;
			}
			// 从m_nEndPos写到m_nCapacity
			// 从0开始写到m_nEndPos
			else
			{
				// Splits the write at the array end. With capacity 1024, end at 1000 and 50 bytes,
				// 24 go to the tail, 26 to the front, and end becomes 26.
				int len1 = m_nCapacity - m_nEndPos;
				System.Array.Copy(bytes, 0, m_pData, m_nEndPos, len1);
				
				System.Array.Copy(bytes, len1, m_pData, 0, length - len1);
				m_nEndPos = m_nEndPos + length - m_nCapacity;
			}
			
			m_nSize += length;
		}
		
		/// <summary>
		/// 重新设置底层数据块的大小
		/// </summary>
		/// <param name="nCapactiy">新的容量</param>
		protected void ResetData(int nCapactiy)
		{
			byte [] newData = new byte[nCapactiy];
			int nCurCap = m_nCapacity;
			// Copies the held data to index 0 of the new array: one run when end is ahead of start
			// or at 0, otherwise the tail piece from start followed by the front piece up to end.
			if (m_nEndPos > m_nStartPos || m_nEndPos == 0)
			{
				// m_nEndPos指向可写入的位置，从0开始
				// 从m_nStartPos开始到m_nEndPos结束之间的数据有效
				Array.Copy(m_pData, m_nStartPos, newData, 0, m_nSize);
			}
			// 从m_nEndPos写到m_nCapacity
			// 从0开始写到m_nEndPos
			else
			{
				Array.Copy(m_pData, m_nStartPos, newData, 0, nCurCap - m_nStartPos);
				Array.Copy(m_pData, 0, newData, nCurCap - m_nStartPos, m_nEndPos);
			}
			
			//StartPos相当于指向新的数据队列的0开始
			m_nStartPos = 0;
			//EndPos相当于继续指向新的数据队列的结尾
			m_nEndPos = m_nSize;
			m_nCapacity = nCapactiy;
			m_pData = newData;
		}
	} // end of class CirculateByteArray
}
#endregion
#region SendMsgBuffer
namespace NetWork
{
	class SendMsgBuffer : CirculateByteArray
	{
		/// <summary>
		/// 获取原始数据块
		/// </summary>
		/// <returns>返回原始数据</returns>
		public byte[] GetSourceData()
		{
			return m_pData;
		}
		private bool bRelease = false;
		public SendMsgBuffer() : base(1024)
		{
			
		}

		/// <summary>
		/// 写入一个可变长度的网络消息数据包
		/// </summary>
		/// <param name="bytes">写入数据</param>
		/// <param name="length">写入长度</param>
		public void WriteMsg(byte [] bytes, int length)
		{
			// 在每个数据之前填上四个直接，代表数据的长度,假设填充的长度是小端模式(低位在前，高位在后)
			//作用：接收时可以通过前四字节知道长度，读取之后的长度
			byte[] prefix = BitConverter.GetBytes(length);
			// The prefix is in the machine's byte order, as BitConverter produces it.
			Write(prefix, prefix.Length);

			// 写消息包体
			Write(bytes, length);
		}
		
		/// <summary>
		/// 得到一个数据块，将其内容写入到网络中去
		/// </summary>
		/// <param name="nStartIndex">返回开始地址位置</param>
		/// <param name="nLength">返回长度</param>
		/// <returns>false，没有数据块可获取，当获得成功时返回true</returns>
		public bool PeekSendParam(out int nStartIndex, out int nLength)
		{
			//没有数据可发
			nStartIndex = 0;
			nLength = 0;
			if (m_nSize == 0) 
			{
				return false;
			}
			
			// Returns at most one contiguous run per call and marks it consumed. With 54 bytes
			// wrapped from 1000 to 30 in a 1024 array, the first call yields start 1000, length
			// 24; the second yields start 0, length 30 and resets end to 0.
			nStartIndex = m_nStartPos;
			//队尾数据已经到了缓冲区结尾
			if (m_nEndPos <= m_nStartPos)
			{
				// 此时所有的数据全部发送(固定为buf的结尾，否则上面也不会到这里来)
				nLength = m_nCapacity - m_nStartPos;
			}else
			{
				nLength = m_nEndPos - m_nStartPos;
				m_nEndPos = 0;
			}
			
			// 将开始位置置为0，相当于当前数据块发送完毕
			m_nStartPos = 0;
			//总的数据容量减去当前的数据容量
			m_nSize -= nLength;
			return true;
		}
		/// <summary>
		/// 是否释放
		/// </summary>
		/// <returns>如果没有要发送的内容，返回true，否则返回false</returns>
		public bool IsRelease()
		{
			return bRelease;
		}
	}
}

#endregion

#region RecvMsgBuffer
namespace NetWork
{
	class RecvMsgBuffer : CirculateByteArray
	{
		
		/// <summary>
		/// PeekMsg returns this same array every time, growing it only for a longer message, so
		/// msgSize gives the valid length and the bytes must be used before the next call.
		/// </summary>
		private byte [] msg = new byte[4];
		
		public RecvMsgBuffer() : base(1024)
		{
			
		}
		
		
		/// <summary>
		/// 尝试从底层的数据块里面读取旧的数据消息包,这个函数可以不停被调用直到没有消息包可以取出为止其中
		/// </summary>
		/// <returns>返回未处理的消息，返回null代表没有可处理的消息</returns>
		public byte [] PeekMsg(out int msgSize)
		{
			msgSize = 0;
			// 当前没有接收到一个完整的数据消息
			if (m_nSize < 4)
			{
				return null;
			}
			int index = 0;
			
			// The prefix is read in place when it lies before the array end; otherwise it is
			// assembled in msg. With capacity 1024 and start 1022, two bytes come from the tail,
			// two from the front, and the body begins at index 2.
			if (m_nStartPos + 4< m_nCapacity)
			{
				// 通过长度字段来获取消息的大小
				msgSize = BitConverter.ToInt32(m_pData, m_nStartPos);
				index = m_nStartPos + 4;
			}
			else
			{
				
				int nLen = m_nCapacity - m_nStartPos;
				index = 4 - nLen;
				Array.Copy(m_pData, m_nStartPos, msg, 0,  nLen);
				Array.Copy(m_pData, 0, msg, nLen, index);
				// 通过长度字段来获取消息的大小
				msgSize = BitConverter.ToInt32(msg, 0);
			}
			
			// 长度字段无效
			if (msgSize < 0)
			{
				msgSize = 0;
				return null;
			}
			
			// 消息长度不够
			if (msgSize > m_nSize - 4)
			{
				// An incomplete message stays untouched; a later call, after more data arrives,
				// parses it again from the same start.
				return null;
			}
			
			if (msgSize > msg.Length)
			{
				msg = new byte[msgSize];
			}
			
			// The body is copied in one piece unless it reaches the array end, in which case it
			// continues from index 0.
			if (index + msgSize < m_nCapacity)
			{
				Array.Copy(m_pData, index, msg, 0,  msgSize);
				// 起始指针后移
				m_nStartPos = index + msgSize;
			}
			else
			{
				int nLen = m_nCapacity - index;
				
				Array.Copy(m_pData, index, msg, 0,  nLen);
				Array.Copy(m_pData, 0, msg, nLen, msgSize-nLen);
				// 起始指针后移
				m_nStartPos =  msgSize - nLen;
			}
			

			
			// 实际使用的数据大小更新
			m_nSize -= (4 + msgSize);

			return msg;
		}	
	}
}
#endregion
#region NetSocket

namespace NetWork
{
	/// <summary>
	/// 网络接收一直是用异步的,connect是异步,receive是异步,send是异步,所以在主线程你完全不用等它结束就可以进行以后的代码,很流畅,不会阻塞
	/// </summary>
	public class NetSocket
	{
		/// <summary>
		///ip与端口号
		///
		///IP:一般来说， ip标识了某个终端主机，可以唯一标识网络中的一台终端主机
		///端口号:一般来说，端口号标识了某台主机的某个进程，我们也把端口号叫做套接字(socket) 
		/// </summary>
		private string m_IP;
		private int m_Port;
		
		/// <summary>
		/// 发送和接收缓冲区
		/// </summary>
		private SendMsgBuffer m_SendBuffer;
		private RecvMsgBuffer m_ReceiveBuffer;
		
		/// <summary>
		/// 是否已经连接
		/// </summary>
		private ConnectState m_eConnectState;
		
		/// <summary>
		/// network thread
		/// </summary>
		private ReceiveThread m_RecThread;
		private SendThread m_SendThread;
		
		private Socket m_Socket; // 套接字成员

		private NetCallBack m_NetCallBack;

		/// <summary>
		/// Both worker threads start before any connection exists; they idle by returning at once
		/// while the socket is not connected.
		/// </summary>
		public NetSocket()
		{
			m_SendBuffer = new SendMsgBuffer();
			m_ReceiveBuffer = new RecvMsgBuffer();
			m_RecThread = new ReceiveThread(this);
			m_SendThread = new SendThread(this);
			m_NetCallBack = null;
			
			InitSocket();
			m_RecThread.Start();
			m_SendThread.Start();
		}
		
		private void InitSocket()
		{
			m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			m_Socket.NoDelay = true;
		}
		
		/// <summary>
		/// 设置接收到消息时的回调函数
		/// </summary>
		/// <param name="callback">回调接口</param>
		public void SetReceiveCallBack(NetCallBack callback)
		{
			m_NetCallBack = callback;
		}
		
		/// <summary>
		/// 是否已连接
		/// </summary>
		/// <returns>返回socket连接状态</returns>
		public bool IsConnect()
		{
			return m_Socket.Connected;
		}
		
		
		/// <summary>
		/// 连接网络
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="port"></param>
		public void Connect(string ip, int port)
		{
			m_IP = ip;
			m_Port = port;
			
			Connect();
		}

		/// <summary>
		/// 连接网络
		/// </summary>
		public void Connect()
		{
			// Connecting is asynchronous; a SocketException thrown at once still moves the state
			// to ConnectComplete so Update reports the failure.
			m_eConnectState = ConnectState.Connecting;
			try
			{
				//begin connect is a feauture to connect asyn
				m_Socket.BeginConnect(m_IP, m_Port, new AsyncCallback(SocketConnectCallBack), this);
			}
			catch (SocketException)
			{
				m_eConnectState = ConnectState.ConnectComplete;
			}
		}

		/// <summary>
		/// 连接回调函数
		/// </summary>
		/// <param name="ar"></param>
		public static void SocketConnectCallBack(IAsyncResult ar)
		{
			//get the object to show in state
			NetSocket netSocket = (NetSocket)ar.AsyncState;
			
			// EndConnect errors are swallowed: the state becomes ConnectComplete either way, and
			// Update tells success from failure by m_Socket.Connected.
			if( ar.IsCompleted)
			{
				try
				{
					// 完成之前开始的异步连接的挂起,this method must be called to complete the BeginConnect() operation.
					// 响应挂起的连接请求
					netSocket.m_Socket.EndConnect(ar);
				}
				catch(SocketException)
				{
				}
				
				netSocket.m_eConnectState = ConnectState.ConnectComplete;
			}
		}


		/// <summary>
		/// 发送数据包到服务器
		/// </summary>
		/// <param name="pData"></param>
		/// <param name="nSize"></param>
		public void SendPacket(byte[] pData, int nSize)
		{
			// Packets queued while not connected are discarded without notice.
			if(m_Socket.Connected == false)
			{
				return;
			}
			
			lock(m_SendBuffer)
			{
				m_SendBuffer.WriteMsg(pData, nSize);
			}
			SendSeamphore.Release ();
		}
		
		/// <summary>
		/// 使用网络数据解析包的道理来解析这个包内的多个消息
		/// </summary>
		public void Update()
		{
			//从连接到未连接，代表刚刚断掉
			if (m_Socket.Connected == false)
			{
				// A socket that was connected and now is not counts as a lost connection; the
				// state leaves Connected, so the loss is reported once.
				if (m_eConnectState == ConnectState.Connected)
				{
					m_eConnectState = ConnectState.LossConnect;
					OnDisConnect();
					return;
				}
				else if (m_eConnectState == ConnectState.ConnectComplete)
				{
					// ConnectComplete without a connection means the attempt failed; moving to
					// ConnectFailed reports it only once.
					m_eConnectState = ConnectState.ConnectFailed;
					if (m_NetCallBack != null)
					{
						m_NetCallBack.OnConnectedFailed();
					}
				}
				
				return;
			}
			
			//第一次与socket连接上
			if (m_eConnectState == ConnectState.ConnectComplete)
			{
				// The first Update after a successful connect calls OnConnect once, before any
				// message is delivered.
				m_eConnectState = ConnectState.Connected;
				if (m_NetCallBack != null)
				{
					m_NetCallBack.OnConnect();
				}
			}
			
			// The lock is held while callbacks run, so the receive thread waits for the handlers
			// before appending more data.
			lock(m_ReceiveBuffer)
			{
				int nMsgSize = 0;
				byte[] pData = m_ReceiveBuffer.PeekMsg(out nMsgSize);
				
				while(pData != null)
				{
					if (m_NetCallBack != null)
					{
						m_NetCallBack.OnReceiveMsg(pData, nMsgSize);
					}
					//此时indexArry存储的信息已经发生了变化，如果在之前不来取出就会变化
					pData = m_ReceiveBuffer.PeekMsg(out nMsgSize);
				}
			}
		}
		
		/// <summary>
		/// 释放资源
		/// </summary>
		public void Release()
		{
			// Threads are only flagged to stop; the semaphore release wakes a send thread blocked
			// in WaitOne so it can return and see the flag.
			m_RecThread.Stop();
			m_SendThread.Stop();
			SendSeamphore.Release();
			
			if(m_Socket.Connected)
			{
				m_Socket.Shutdown(SocketShutdown.Both);
			}
			m_Socket.Close();
			
			m_eConnectState = ConnectState.NotConnected;
			m_NetCallBack = null;
		}
		
		/// <summary>
		/// 发送消息到服务器
		/// </summary>
		public void SendBuffDataToServer()
		{
			if (  m_Socket.Connected == false)
			{
				return;
			}
			
			
			// Blocks until SendPacket signals; under the lock any extra counts are then drained,
			// because one pass sends everything queued so far.
			SendSeamphore.WaitOne (); // 信号量
			//加锁
			lock(m_SendBuffer)
			{
				// 消除死点
				while (SendSeamphore.WaitOne(0)){}
				
				//获取原始数据
				byte [] data = m_SendBuffer.GetSourceData();
				
				int nStartIndex = 0;
				int nSendLength = 0;
				
				// 将发送缓冲区中的全部数据都发送出去，返回起始下标和长度
				//当没有数据时发挥false
				while (m_SendBuffer.PeekSendParam(out nStartIndex, out nSendLength))
				{
					//没有发送失败
					int nRet = 0;
					SocketError error = SocketError.Success;
					//根据从发送buffer这个类返回给的信息来确定发送的位置和数据长度
					try
					{
						nRet = m_Socket.Send(data,nStartIndex, nSendLength ,SocketFlags.None, out error);
					}
					catch(SocketException)
					{
					}
					
					// 发送中出现错误或者对方不接受我们发送的数据
					if (error != SocketError.Success ||  nRet == 0)
					{
						// On a send error or zero bytes sent the pass ends; the next starts only
						// after another SendPacket.
						return;
					}
				}
			}// end Of lock m_SendBuffer
		}
		
		/// <summary>
		/// 从网络上接受数据包
		/// </summary>
		public void RecvBufferDataFromServer()
		{
			
			if (m_Socket.Connected == false)
			{
				return;
			}
			
			int nRecvLength = 0;
			int nStartIndex = 0;
			
			
			SocketError error = SocketError.Success;
			
			# region read from stream
			// Receive blocks until data arrives and reads at most maxSize bytes into recvBuffer,
			// which is then appended to the ring buffer under its lock.
			try
			{
				//注意第三个参数传的是maxSize，是接收缓冲区的长度
				nRecvLength = m_Socket.Receive(recvBuffer, nStartIndex, maxSize, SocketFlags.None, out error);
			}catch (SocketException)
			{
			}
			#endregion
			
			// 未出现错误并且获取数据不为null
			if (error == SocketError.Success && nRecvLength > 0)
			{
				lock(m_ReceiveBuffer)
				{
					//将自己接收到的数据转移至接受缓冲区
					m_ReceiveBuffer.Write ( recvBuffer, nRecvLength);
				}
			}
			// 0 bytes with no error: the server closed the connection
			else if (error == SocketError.Success)
			{
				Disconnect();
			}
		}

		/// <summary>
		/// Starts at 0 so the send thread blocks until the first SendPacket.
		/// </summary>
		private Semaphore SendSeamphore = new Semaphore(0, int.MaxValue);//信号量，初始值为0
		private const int maxSize = 1024;
		private byte [] recvBuffer = new byte[maxSize];

		#region others Method
		/// <summary>
		/// 重连
		/// </summary>
		public void ReConnect()
		{
			// A closed Socket cannot connect again, so a fresh one is created; threads, buffers
			// and the stored endpoint are kept.
			m_Socket.Close();
			InitSocket();
			Connect();
		}
		
		/// <summary>
		/// 断开连接时被调用
		/// </summary>
		public void OnDisConnect()
		{
			if (m_Socket.Connected)
			{
				m_Socket.Shutdown(SocketShutdown.Both);
			}
			
			m_Socket.Close();
			m_eConnectState = ConnectState.NotConnected;
			
			if (m_NetCallBack != null)
				m_NetCallBack.OnDisConnect();
		}
		
		/// <summary>
		/// 断开链接
		/// </summary>
		public void Disconnect()
		{
			// Shuts down both directions without closing; Release or OnDisConnect closes the
			// socket.
			if (m_Socket.Connected)
			{
				m_Socket.Shutdown(SocketShutdown.Both);
			}
		}
		#endregion
	
	}
}
#endregion
