/*
 * Carries a client's socket, snake id and 256-byte buffer through one asynchronous receive.
 */
using System.Net.Sockets;

namespace Snake_Multiplayer_Server
{
    public class StateObject
    {
        public Socket WorkSocket;
        public int ID;
        public byte[] Buffer = new byte[256];

        public StateObject(int id)
        {
            ID = id;
        }
    }
}
