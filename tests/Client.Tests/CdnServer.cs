/*
 * Serves files from a temporary folder over HTTP on the loopback address for the tests and records
 * each requested path. The constructor starts the listener on a port from FreePort and leaves
 * Serve running on the thread pool. Serve takes one request at a time: it records the path, waits
 * for Hold, then answers with the file's bytes or a 404. Put writes the files to hand out. Dispose
 * closes the listener, which makes the pending GetContextAsync throw and ends Serve.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Client.Tests
{
    // The tests' CDN: serves a temp folder over HTTP on 127.0.0.1 and records the paths asked for.
    sealed class CdnServer : IDisposable
    {
        private readonly HttpListener listener = new();
        public string Folder { get; } = Directory.CreateTempSubdirectory("cdn").FullName;
        public string Address { get; } = "http://127.0.0.1:" + FreePort();
        public ConcurrentQueue<string> Requests { get; } = new();
        // Each answer waits for this task.
        public Task Hold { get; set; } = Task.CompletedTask;

        public CdnServer()
        {
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public static int FreePort()
        {
            // Port 0 makes the system pick a port. The probe is stopped before the port is used,
            // so the port is only known to be free at that moment.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Put(string path, string content) => Put(path, System.Text.Encoding.UTF8.GetBytes(content));

        public void Put(string path, byte[] content)
        {
            var file = Path.Combine(Folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, content);
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var path = context.Request.Url!.AbsolutePath.TrimStart('/');
                Requests.Enqueue(path);
                // Requests are served one at a time, so while Hold is pending, later requests wait
                // behind this one too.
                await Hold;
                var file = Path.Combine(Folder, path);
                if (File.Exists(file))
                {
                    var bytes = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
