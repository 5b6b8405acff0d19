/*
 * Runs a TCP listener on port 1257 across all IPv4 addresses and accepts connections on its own
 * thread, handing each socket to the client group under a key not yet in the shared static table.
 * serverStart creates the group, listener and thread that serverStop later uses, so stop is meant
 * to follow a successful start. Both methods turn any exception into a false result.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Collections;

namespace telsaVan
{
    class Server
    {
        private const int _Port = 1257;
        private bool _ServerFlag = false;

        private Socket _Server;
        /// <summary>
        /// Holds only the most recently accepted socket; each pass of the loop overwrites it.
        /// </summary>
        private Socket _Client;
        private Thread _ServerTh;
        private ClientGroup _Cg;
        private readonly Random _Rnd = new Random();
 
        public bool serverStart() {
            bool result = false;
            try {
                _Cg = new ClientGroup();
                // The port is bound here, so a start that cannot listen reports false.
                _Server = new Socket(
                    AddressFamily.InterNetwork,
                    SocketType.Stream,
                    ProtocolType.Tcp);
                IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, _Port);
                _Server.Bind(localEndPoint);
                // The backlog of 3 limits how many connections may wait before Accept takes them.
                _Server.Listen(3);
                _ServerFlag = true;
                _ServerTh = new Thread(new ThreadStart(Accept));
                _ServerTh.Start();
                result = true;
            }
            catch {
                result = false;
            }
            return result;
        }
 
        ///<summary>
        ///클라이언트 접속 이벤트
        ///</summary>
        private void Accept() {
            try {
                // The flag is only checked between connections, so clearing it does not end an
                // Accept call that is already blocked.
                while (_ServerFlag) {
                    _Client = _Server.Accept();
                    if (_Client.Connected) {
                        // The first key is drawn from 0 to 299; if it is taken, for example "42",
                        // later draws use the whole non-negative int range until a free key turns
                        // up.
                        string clientKey = _Rnd.Next(300).ToString();
                        while (ClientGroup._ClientTable.ContainsKey(clientKey)) {
                            clientKey = _Rnd.Next().ToString();
                        }
                        try {
                            _Cg.ClientAdd(clientKey, _Client);
                        }
                        catch {
                            // One client failing to start receiving does not end the accept loop.
                            ClientGroup._ClientTable.Remove(clientKey);
                            _Client.Close();
                        }
                    }
                }
            }
            catch {
            }
        }
 
        public bool serverStop() {
            bool result = false;
            try {
                _ServerFlag = false;
                _ServerTh.Abort();
                // Each closed socket's receive callback removes its own key, so a copy is walked.
                lock (ClientGroup._ClientTable.SyncRoot) {
                    foreach (Socket _socket in new ArrayList(ClientGroup._ClientTable.Values)) {
                        _socket.Close();
                    }
                }
                _Server.Close();
                result = true;
            }
            catch {
                result = false;
            }
            return result;
        }
    }
}
