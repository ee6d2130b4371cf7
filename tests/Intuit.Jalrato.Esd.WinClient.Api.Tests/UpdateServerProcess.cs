using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Intuit.Jalrato.Esd.WinClient.Api.Tests
{
    /// <summary>
    /// The update server stand-in (stubs/UpdateServer, built by test.sh) serving the sample
    /// publication on a free port of 127.0.0.1, with its uploads in a temporary folder; stopped
    /// when disposed. It sets nothing globally: tests point ESD_MESSAGE_SERVER at <see cref="Uri"/>.
    /// </summary>
    public class UpdateServerProcess : IDisposable
    {
        private readonly Process mProcess;

        public UpdateServerProcess()
        {
            string root = Path.GetDirectoryName(typeof(UpdateServerProcess).Assembly.Location);
            while (!Directory.Exists(Path.Combine(root, "stubs", "UpdateServer")))
            {
                root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("No repository root above the tests");
            }
            string server = Path.Combine(root, "stubs", "UpdateServer");

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Uri = new Uri("http://127.0.0.1:" + port + "/");
            UploadsDirectory = Path.Combine(Path.GetTempPath(), "esd-uploads-" + Guid.NewGuid().ToString("N"));
            mProcess = Process.Start(new ProcessStartInfo("mono",
                string.Format("\"{0}\" {1} \"{2}\" \"{3}\"", Path.Combine(server, "bin", "Release", "net48", "UpdateServer.exe"), port,
                    Path.Combine(server, "publication"), UploadsDirectory))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });

            // Reads the output to its end, so that the server never blocks on a full pipe.
            ManualResetEvent listening = new ManualResetEvent(false);
            new Thread(() =>
            {
                string line;
                while ((line = mProcess.StandardOutput.ReadLine()) != null)
                {
                    if (line.StartsWith("Listening", StringComparison.Ordinal))
                        listening.Set();
                }
            }) { IsBackground = true }.Start();
            if (!listening.WaitOne(30000))
            {
                Dispose();
                throw new InvalidOperationException("The update server stand-in did not start");
            }
        }

        public Uri Uri { get; private set; }

        public string UploadsDirectory { get; private set; }

        public void Dispose()
        {
            try
            {
                mProcess.Kill();
                mProcess.WaitForExit();
            }
            catch (InvalidOperationException)
            {
                // It has already ended.
            }
            if (Directory.Exists(UploadsDirectory))
                Directory.Delete(UploadsDirectory, true);
        }
    }
}
