// Stands in for the QuareNex license server, which cannot be reached from here: a loopback HTTP
// listener that answers every activation, validation and deactivation request (every request, in
// fact) with a refusal. It never signs an authorization.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ConduitRouteIQ.Stubs
{
    public sealed class LicenseServer : IDisposable
    {
        public const string RefusalMessage = "This stand-in for the QuareNex license server refuses every request.";

        /// <summary>The answer to every request: an ActivationResponse with an error code and no authorization.</summary>
        public const string RefusalJson =
            "{\"result\":\"refused\",\"error\":\"unknown_key\",\"message\":\"" + RefusalMessage + "\"}";

        private readonly HttpListener _listener = new HttpListener();
        private Thread _thread;

        /// <summary>Listens on http://127.0.0.1:port/; port 0 picks a free one.</summary>
        public LicenseServer(int port)
        {
            if (port == 0) port = FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
        }

        public string Url { get; }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "LicenseServer" };
            _thread.Start();
        }

        public void Dispose()
        {
            if (_listener.IsListening) _listener.Stop();
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                catch (InvalidOperationException) { return; }

                try
                {
                    using (var reader = new StreamReader(context.Request.InputStream)) reader.ReadToEnd();
                    byte[] body = Encoding.UTF8.GetBytes(RefusalJson);
                    context.Response.StatusCode = 403;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("LicenseServer: " + ex.Message);
                }
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    /// <summary><c>LicenseServer.exe [--port N]</c>: prints its URL, then refuses every request until Ctrl+C.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out port)) i++;
                else { Console.Error.WriteLine("usage: LicenseServer.exe [--port N]"); return 2; }
            }

            var server = new LicenseServer(port);
            server.Start();
            Console.WriteLine(server.Url);
            Console.Error.WriteLine("Stand-in QuareNex license server: refuses every request. Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
