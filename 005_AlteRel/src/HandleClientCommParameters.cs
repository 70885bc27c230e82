/*
 * Pairs a connected TcpClient with an integer tid so both travel as one object.
 */
using System.Net.Sockets;

namespace AlteRel
{
    public class HandleClientCommParameters
    {
        public TcpClient client;
        public int tid;

        public HandleClientCommParameters(TcpClient client, int tid)
        {
            this.client = client;
            this.tid = tid;
        }
    }
}
