using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;

namespace Tracealyzer.Licensing.Server
{
	/// <summary>
	/// Serves licence requests over TCP, one connection at a time. A client sends one XML document
	/// and shuts down its sending side; the server answers one LicenseResponse document and closes.
	/// </summary>
	public class ListenerThread
	{
		public event Action<string> LogEntry;

		private LicenseState state;
		private TcpListener listener;
		private volatile bool stopped;

		/// <summary>
		/// Blocks until Stop is called.
		/// </summary>
		public void Start(LicenseSet licenseSet)
		{
			lock (this)
			{
				if (stopped)
					return;

				state = new LicenseState(this) { Licenses = licenseSet };
				state.Load();

				listener = new TcpListener(IPAddress.Parse(licenseSet.HostData.BindAddress), licenseSet.HostData.Port);
				listener.Start();
			}

			Log("[INFO] Listening on {0}.", listener.LocalEndpoint);

			using (new Timer(o => state.LockAndDoPeriodicCleanup(), null, 60000, 60000))
			{
				while (!stopped)
				{
					try
					{
						using (var client = listener.AcceptTcpClient())
						{
							Serve(client);
						}
					}
					// A client that drops its connection ends only its own request. Stop closes the
					// listener, which ends a pending accept with one of these, and then the loop.
					catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
					{
					}
				}
			}
		}

		/// <summary>
		/// Makes Start return and saves the state. Safe to call when Start never ran.
		/// </summary>
		public void Stop()
		{
			lock (this)
			{
				stopped = true;
				listener?.Stop();
				state?.LockAndSave();
			}
		}

		public void Log(string fmt, params object[] args)
		{
			LogEntry?.Invoke(String.Format(fmt, args));
		}

		private void Serve(TcpClient client)
		{
			var stream = client.GetStream();
			var response = new XmlDocument();
			var responseElem = response.CreateElement("LicenseResponse");
			response.AppendChild(responseElem);
			var resultElem = XmlHelper.AddChildNode(responseElem, "Result");

			try
			{
				var request = new XmlDocument();
				request.Load(XmlReader.Create(stream));
				resultElem.InnerText = Handle(request.DocumentElement, responseElem);
			}
			catch (Exception e) when (e is XmlException || e is FormatException || e is ArgumentException || e is IOException)
			{
				Log("[WARN] Could not read a request from {0}: {1}", client.Client.RemoteEndPoint, e.Message);
				resultElem.InnerText = "Error";
			}

			using (var writer = XmlWriter.Create(stream))
			{
				response.WriteTo(writer);
			}
		}

		private string Handle(XmlElement requestElem, XmlElement responseElem)
		{
			var req = new LicenseRequest
			{
				User = XmlHelper.GetChildText(requestElem, "User"),
				NodeId = XmlHelper.GetChildText(requestElem, "NodeId"),
				NodeHostName = XmlHelper.GetChildText(requestElem, "NodeHostName"),
				RequestedProductGuid = Guid.Parse(XmlHelper.GetChildText(requestElem, "ProductGuid"))
			};
			var edition = XmlHelper.GetChildText(requestElem, "EditionGuid");
			if (edition != null)
				req.SpecificEditionGuid = Guid.Parse(edition);

			IssuedLicense issued;
			switch (requestElem.Name)
			{
				case "LicenseRequest":
					issued = state.FindOrReserveLicenseSlot(req, false);
					break;
				case "RenewLicenseRequest":
					issued = state.FindOrReserveLicenseSlot(req, true);
					break;
				case "RevokeLicenseRequest":
					return state.RevokeIssuedLicense(req) ? "Revoked" : "NotFound";
				default:
					throw new FormatException("Unknown request " + requestElem.Name + ".");
			}

			if (issued == null)
			{
				TimeSpan? remaining;
				lock (state)
				{
					remaining = state.GetRemainingTimeUntilSlotAvailable(req);
				}
				if (remaining != null)
					XmlHelper.AddChildNodeWithInnerText(responseElem, "RetryAfter", Math.Ceiling(remaining.Value.TotalSeconds).ToString(CultureInfo.InvariantCulture));
				return "Denied";
			}

			XmlHelper.AddChildNodeWithInnerText(responseElem, "License", issued.IssuedProduct.EntryId);
			XmlHelper.AddChildNodeWithInnerText(responseElem, "Name", issued.IssuedProduct.Name);
			XmlHelper.AddChildNodeWithInnerText(responseElem, "ValidTo", issued.ReleaseTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
			return "Granted";
		}
	}
}
