using System;
using System.Net.Sockets;
using System.Collections;

namespace telsaVan
{
    class ClientGroup
    {
        public static Hashtable _ClientTable;
 
        public ClientGroup() {
            // The table is static, so constructing another group replaces the table every socket
            // reads from.
            // Synchronized, as the accept thread adds while receive callbacks remove and enumerate.
            _ClientTable = Hashtable.Synchronized(new Hashtable());
        }
 
        public void ClientAdd(String clientKey, Socket client) {
            _ClientTable.Add(clientKey, client);
            // The new object starts receiving at once; it stays alive through its pending receive,
            // as nothing else holds it.
            new AsyncSocket(clientKey, client);
            Console.WriteLine("클라이언트 접속함 {0}", clientKey);
        }
    }
}
