/*
 * Per-receive buffer of 4096 bytes, reused across reads of one client.
 */
using System.Net.Sockets;

namespace telsaVan
{
    class StateObject
    {
        public const int _BufferSize = 4096; 
        public byte[] _Buffer = new byte[_BufferSize];  
    }
}
