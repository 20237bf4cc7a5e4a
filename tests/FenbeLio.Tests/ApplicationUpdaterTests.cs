/*
 * Checks the update helper against a one-shot HTTP server on the loopback interface: the version
 * is read from the address in the settings, a dead address yields null, and versions compare as
 * numbers, field by field.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FenbeLio.Properties;
using FenbeLio.Tools;
using Xunit;

namespace FenbeLio.Tests
{
    public class ApplicationUpdaterTests
    {
        [Fact]
        public async Task NewVersionIsReadFromTheAddressInTheSettings()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system choose a free port, and the setting must name it before the
            // read.
            Settings.Default["UpdateVersionUri"] = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/version.txt";
            Task server = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    StreamReader reader = new StreamReader(client.GetStream());
                    // Skips the request headers up to the blank line that ends them.
                    while (reader.ReadLine() != "")
                    {
                    }
                    // Content-Length 9 covers the version and its trailing CRLF, which
                    // GetAvailableNewVersion trims.
                    byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 9\r\nConnection: close\r\n\r\n2.1.0.5\r\n");
                    client.GetStream().Write(response, 0, response.Length);
                }
            });

            Assert.Equal("2.1.0.5", ApplicationUpdater.GetAvailableNewVersion());
            await server;
            listener.Stop();

            // Nothing answers there any more.
            Assert.Null(ApplicationUpdater.GetAvailableNewVersion());
        }

        [Fact]
        public void OnlyAHigherVersionIsNewer()
        {
            Assert.True(ApplicationUpdater.CompareVersions("1.0.0.0", "1.0.0.1"));
            // Compared as numbers, 10 is above 9, although as text it would sort lower.
            Assert.True(ApplicationUpdater.CompareVersions("1.9.0.0", "1.10.0.0"));
            Assert.False(ApplicationUpdater.CompareVersions("1.0.0.0", "1.0.0.0"));
            Assert.False(ApplicationUpdater.CompareVersions("1.2.0.0", "1.1.9.9"));
        }
    }
}
