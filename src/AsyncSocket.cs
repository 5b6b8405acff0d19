using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;

namespace telsaVan
{
    class AsyncSocket
    {          
        private Socket _AsyncSocket;
        private string _NowStateClientKey;//현재 소켓의 클라이언트 키
 
        public AsyncSocket(string clientKey, Socket client) {
            _AsyncSocket = client;
            _NowStateClientKey = clientKey;
            Receive(new StateObject());
        }

        private void Receive(StateObject objState) {
            _AsyncSocket.BeginReceive(objState._Buffer, 
                0, 
                StateObject._BufferSize, 
                SocketFlags.None, 
                new AsyncCallback(ReceiveCallBack), 
                objState);
        }
 
        /// <summary>
        /// 전체클라이언트에게 전송하는 부분
        /// </summary>
        /// <param name="strData"></param>
        private void strSend(string strData) {
            // The same byte array is sent to every client, including the sender.
            byte[] bytesData = System.Text.Encoding.Default.GetBytes(strData);
            lock (ClientGroup._ClientTable.SyncRoot) {
                foreach (Socket _socket in ClientGroup._ClientTable.Values) {
                    try {
                        _socket.BeginSend(bytesData, 
                            0, 
                            bytesData.Length, 
                            SocketFlags.None, 
                            new AsyncCallback(strSendCallBack), 
                            _socket);
                    }
                    catch {
                        // A client whose send fails is dropped by its own receive, not the sender's.
                    }
                }
            }
        }
 
        //소켓 데이타수신완료 이벤트
        private void ReceiveCallBack(IAsyncResult ar) {
            try {
                StateObject recvState = (StateObject)ar.AsyncState;
                // Zero bytes means the peer closed; the client is removed and closed as on a failed receive.
                int recvByte = _AsyncSocket.EndReceive(ar);
                if (recvByte == 0) {
                    ClientGroup._ClientTable.Remove(_NowStateClientKey);
                    // An empty send closes the socket in its callback, after the sends already started to it.
                    _AsyncSocket.BeginSend(new byte[0], 0, 0, SocketFlags.None, new AsyncCallback(CloseCallBack), null);
                    Console.WriteLine("클라이언트 접속끊킴 {0}", _NowStateClientKey);
                    return;
                }

                string addMessage = System.Text.Encoding.Default.GetString(recvState._Buffer, 0, recvByte);
                // The count comes before the text with no separator, so a client with 12
                // connections sending "hi" yields "12hi".
                int clientCount = ClientGroup._ClientTable.Count;
                string sendMessage = clientCount + addMessage + "\0";
                // Trim strips white space only, not the trailing "\0", so the terminator is sent.
                strSend(sendMessage.Trim());
                // The same buffer is reused, which is fine only because the text was already
                // decoded.
                Receive(recvState);
            }
            catch {
                // Any failure while receiving counts as a disconnect for this client.
                ClientGroup._ClientTable.Remove(_NowStateClientKey);
                _AsyncSocket.Close();
                Console.WriteLine("클라이언트 접속끊킴 {0}", _NowStateClientKey);
            }
        }

        //소켓 종료 이벤트
        private void CloseCallBack(IAsyncResult ar) {
            _AsyncSocket.Close();
        }

        //소켓 데이타 송신완료 이벤트
        private void strSendCallBack(IAsyncResult ar) {
            try {
                Socket sendSocket = (Socket)ar.AsyncState;
                // The send result is not checked further; send errors are ignored.
                int sendByte = sendSocket.EndSend(ar);
                if (sendByte == 0) {
                    return;
                }
            }
            catch{
            }
        }
    }
}
