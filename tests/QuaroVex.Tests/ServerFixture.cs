/*
 * Shared fixture that picks a free loopback port, starts the built ApiServer on it with dotnet,
 * and waits until the server answers. The address goes into QUAROVEX_SERVER, and tests pass it on
 * to child processes. Dispose kills the server and clears the variable. Parallel runs are off
 * because the tests share this server, the registry and ProgramData.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaroVex.Tests
{
    /// <summary>
    /// Starts the stand-in server (stubs/ApiServer) on a free loopback port and points
    /// QUAROVEX_SERVER at it, as the README's start command does.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public static readonly string Root = FindRoot();
        private readonly Process _server;

        public ServerFixture()
        {
            // Port 0 lets the OS choose a free port; the listener is stopped at once so the server
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            Environment.SetEnvironmentVariable("QUAROVEX_SERVER", Address);

            var serverFolder = Path.Combine(Root, "stubs", "ApiServer");
            _server = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{Path.Combine(serverFolder, "bin", "Debug", "net10.0", "ApiServer.dll")}\" --urls {Address}")
            {
                WorkingDirectory = serverFolder,
                UseShellExecute = false
            });
            // Polls every 300 ms; the filter stops catching after 100 retries (about 30 seconds),
            // so the next failure escapes and fails the fixture.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    using (var client = new WebClient()) client.DownloadString(Address + "/downloads/Update.json");
                    return;
                }
                catch (WebException) when (tries < 100)
                {
                    Thread.Sleep(300);
                }
            }
        }

        public string Address { get; }

        public void Dispose()
        {
            _server.Kill();
            Environment.SetEnvironmentVariable("QUAROVEX_SERVER", null);
        }

        private static string FindRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "QuaroVex.sln"))) folder = folder.Parent;
            return folder.FullName;
        }
    }

    /// <summary>
    /// One ServerFixture instance is shared by all classes marked [Collection("Server")].
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
