/*
 * Connection-state values and a callback interface for received data, connect, disconnect and
 * failed-connect events.
 */
using System.Net.Sockets;

namespace NetWork
{
    public enum ConnectState
    {
        /// <summary>
        /// Later members count up from 0, so LossConnect is 5.
        /// </summary>
        NotConnected = 0,
        Connecting,
        ConnectComplete,
        ConnectFailed,
        Connected,
        LossConnect,
    }

    public interface NetCallBack
    {
        void OnReceiveMsg(byte[] pData, int nSize);
        void OnConnect();
        void OnDisConnect();
        void OnConnectedFailed();
    }
}
