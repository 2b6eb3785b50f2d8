using System;
using System.Net;
using System.Net.Sockets;

namespace Tracealyzer.Licensing.Server
{
	/// <summary>
	/// The machine a licence set is bound to and the interface the server listens on.
	/// </summary>
	public class HostData
	{
		public string HostName { get; set; }

		public string BindAddress { get; set; }

		public int Port { get; set; }

		public bool VerifyHost()
		{
			return string.Equals(HostName, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Starts and at once stops a listener on the bind address and port.
		/// </summary>
		public bool VerifyBind()
		{
			try
			{
				var listener = new TcpListener(IPAddress.Parse(BindAddress), Port);
				listener.Start();
				listener.Stop();
				return true;
			}
			catch (Exception e) when (e is SocketException || e is FormatException)
			{
				return false;
			}
		}
	}
}
