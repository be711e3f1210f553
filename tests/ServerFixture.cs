using Stubs;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ImageDownloader.Tests
{
    // the stand-in resource server, started in-process on a free loopback port
    public class ServerFixture : IDisposable
    {
        public string Folder { get; private set; }

        public ResourceServer Server { get; private set; }

        public ServerFixture()
        {
            // each download and each request of the in-process server blocks a pool thread:
            // give the pool room so Stop's task and the events are not queued behind them
            ThreadPool.SetMinThreads(32, 32);

            Folder = Path.Combine(Path.GetTempPath(), "served-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);

            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Server = new ResourceServer(Folder, string.Format("http://127.0.0.1:{0}/", port));
            Server.Start();
        }

        // puts a file of random bytes on the server and returns its address
        public string Serve(string name, int size)
        {
            byte[] data = new byte[size];
            new Random().NextBytes(data);
            File.WriteAllBytes(Path.Combine(Folder, name), data);
            return Server.Address + name;
        }

        public void Dispose()
        {
            Server.Stop();
            Directory.Delete(Folder, true);
        }
    }
}
