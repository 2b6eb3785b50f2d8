/*
 * Test client for the server's protocol. FreePort finds a loopback port, and Send writes one
 * request, half-closes the socket and returns the root element of the whole response.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace Tests
{
    /// <summary>
    /// A licence client over loopback, speaking the server's protocol.
    /// </summary>
    static class Client
    {
        public static int FreePort()
        {
            // Port 0 lets the system assign a free port, which is then released so a server can
            // bind that number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static XmlElement Send(int port, string request)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                // A server that stopped accepting fails the test instead of hanging it.
                client.ReceiveTimeout = 10000;
                var stream = client.GetStream();
                var bytes = Encoding.UTF8.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                // Shutting down the send side marks the end of the request, so the server's read
                // of the document can finish.
                client.Client.Shutdown(SocketShutdown.Send);
                var doc = new XmlDocument();
                doc.Load(stream);
                return doc.DocumentElement;
            }
        }

        public static XmlElement Send(int port, string operation, string node, string productGuid)
        {
            // The node value fills both NodeId and NodeHostName, with the host name getting an
            // .example suffix. No EditionGuid is sent, so any edition may match.
            return Send(port, string.Format(
                "<{0}><User>user</User><NodeId>{1}</NodeId><NodeHostName>{1}.example</NodeHostName><ProductGuid>{2}</ProductGuid></{0}>",
                operation, node, productGuid));
        }
    }
}
