using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace SelraBex.Lib.Tests
{
    /// <summary>
    /// The BES service stand-in (stubs/BesService), started on a free port of 127.0.0.1.
    /// </summary>
    public sealed class BesServiceFixture : IDisposable
    {
        private readonly Process _process;

        public BesServiceFixture()
        {
            Url = $"http://127.0.0.1:{FreePort()}/";
            var startInfo = new ProcessStartInfo("dotnet", $"BesService.dll --urls {Url}") { WorkingDirectory = AppContext.BaseDirectory };
            startInfo.Environment["Logging__LogLevel__Default"] = "Warning";
            _process = Process.Start(startInfo);

            using var client = new HttpClient();
            for (var i = 0; i < 150; i++)
            {
                try
                {
                    client.GetAsync(Url).GetAwaiter().GetResult().Dispose();
                    return;
                }
                catch (HttpRequestException)
                {
                    Thread.Sleep(200);
                }
            }

            Dispose();
            throw new IOException($"The BES service stand-in did not answer on {Url}");
        }

        public string Url { get; }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _process.Kill(true);
            _process.Dispose();
        }
    }
}
