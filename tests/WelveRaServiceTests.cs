/*
 * Drives the service class through its protected start and stop methods and checks from outside,
 * by connecting to the port, whether it listens. It shares the state-file collection with the
 * listener tests, so these tests never run alongside them.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Tracealyzer.Licensing.Server;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the service class as mono-service does: the constructor picks the Mono path, then
    /// OnStart reads /var/lib/DorvirioLM/LicenseSet.xml.
    /// </summary>
    [Collection("State file")]
    public class WelveRaServiceTests
    {
        const string LicenseFile = "/var/lib/DorvirioLM/LicenseSet.xml";

        class Service : global::WelveRa.WelveRa
        {
            public void Begin() => OnStart(new string[0]);
            public void End() => OnStop();
        }

        readonly int port = Client.FreePort();

        public WelveRaServiceTests()
        {
            File.Delete(LicenseState.StateFileName);
            File.Delete(LicenseFile);
        }

        void WriteLicenseFile(string hostName)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile));
            File.WriteAllText(LicenseFile, File.ReadAllText("LicenseSet.example.xml")
                .Replace("YOUR-HOST-NAME", hostName)
                .Replace("27500", port.ToString()));
        }

        bool Listening()
        {
            try
            {
                // A refused connection throws SocketException, which is read as nothing listening.
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void ServiceGrantsASeatAndClosesThePortOnStop()
        {
            WriteLicenseFile(Dns.GetHostName());
            var service = new Service();
            service.Begin();
            // Polls up to 100 times at 100 ms, about ten seconds in all, for the port to open.
            for (int i = 0; i < 100 && !Listening(); i++)
                Thread.Sleep(100);

            var response = Client.Send(port, "LicenseRequest", "node-1", "6f1c2e7a-3b4d-4c5e-8f90-1a2b3c4d5e6f");
            Assert.Equal("Granted", response["Result"].InnerText);

            service.End();
            Assert.False(Listening());
        }

        [Fact]
        public void StartFailsWithoutLicenseFileOrOnAnotherHost()
        {
            var service = new Service();
            service.Begin();
            // The test expects ExitCode -1 twice: first with no licence file, then with a file
            // naming a host other than this machine.
            Assert.Equal(-1, service.ExitCode);

            WriteLicenseFile("another-host");
            service = new Service();
            service.Begin();
            Assert.Equal(-1, service.ExitCode);
            Thread.Sleep(500);
            // Half a second later the port must still be closed.
            Assert.False(Listening());
        }
    }
}
