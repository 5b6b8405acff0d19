/*
 * Starts the server and prints whether it began listening; Main then returns while the accept
 * thread keeps running.
 */
using System;

namespace telsaVan
{
    class Program
    {
        static void Main(string[] args)
        {
            Server _Server = new Server();
            if (_Server.serverStart()) {
                Console.WriteLine("서버시작!" + "\r\n" + "=======================================");
            }
            else {
                Console.WriteLine("서버시작 에러!");
            }
         }
    }
}
