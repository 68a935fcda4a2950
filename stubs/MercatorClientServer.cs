// Stand-in for MercatorClientServer (Mercator's TCP server), written from this project's calls: real sockets on 127.0.0.1.
// A client's bytes are split into messages on its Delimiter; Send writes the text as is. Its threads are background threads.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MercatorClientServer
{
    /// <summary>
    /// Accepted sockets get IDs counting from 1 and the listener's SendTimeout, and clientEvent's
    /// answer either starts a reader thread or closes the socket. The reader raises OnRead for each
    /// complete message, keeps any partial tail for the next Receive, and raises OnClose once the
    /// connection ends or fails. Close ends the accept loop through the exception that Accept then
    /// throws.
    /// </summary>
    public delegate bool ClientEvent(Server server, ClientInfo client);
    public delegate void ConnectionRead(ClientInfo client, string text);
    public delegate void ConnectionClosed(ClientInfo client);

    public class Server
    {
        private readonly ClientEvent clientEvent;
        private int lastId;

        public Server(int port, ClientEvent clientEvent)
        {
            this.clientEvent = clientEvent;
            ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            ServerSocket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            ServerSocket.Listen(16);
            new Thread(accept) { IsBackground = true }.Start();
        }

        public Socket ServerSocket { get; }

        private void accept()
        {
            try
            {
                while (true)
                {
                    Socket socket = ServerSocket.Accept();
                    socket.SendTimeout = ServerSocket.SendTimeout;
                    var client = new ClientInfo(socket, Interlocked.Increment(ref lastId));
                    if (clientEvent(this, client))
                        new Thread(client.Read) { IsBackground = true }.Start();
                    else
                        socket.Close();
                }
            }
            catch (Exception) { }
        }

        public void Close() => ServerSocket.Close();
    }

    public class ClientInfo
    {
        internal ClientInfo(Socket socket, int id)
        {
            Socket = socket;
            ID = id;
        }

        public Socket Socket { get; }
        public int ID { get; }
        public string Delimiter { get; set; } = "\n";
        public object Tag { get; set; }
        public event ConnectionRead OnRead;
        public event ConnectionClosed OnClose;

        public void Send(string text) => Socket.Send(Encoding.UTF8.GetBytes(text));

        internal void Read()
        {
            var buffer = new byte[8192];
            var pending = new StringBuilder();
            var decoder = Encoding.UTF8.GetDecoder();
            var chars = new char[8192];
            try
            {
                int n;
                while ((n = Socket.Receive(buffer)) > 0)
                {
                    pending.Append(chars, 0, decoder.GetChars(buffer, 0, n, chars, 0));
                    int at;
                    while ((at = pending.ToString().IndexOf(Delimiter, StringComparison.Ordinal)) >= 0)
                    {
                        string message = pending.ToString(0, at);
                        pending.Remove(0, at + Delimiter.Length);
                        OnRead?.Invoke(this, message);
                    }
                }
            }
            catch (Exception) { }
            OnClose?.Invoke(this);
            try { Socket.Close(); } catch { }
        }
    }
}
