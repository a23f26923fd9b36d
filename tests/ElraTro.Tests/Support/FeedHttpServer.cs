using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ElraTro.Tests.Support
{
    /// <summary>
    /// Serves a feed folder over http on a free loopback port (HttpListener) while it lives: a file
    /// that is not there is a 404. A path under "slow/" sends the first 64 KB of its file, then waits
    /// until <see cref="Release"/> is set before it sends the rest.
    /// </summary>
    public sealed class FeedHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;

        public string Url { get; }
        public ManualResetEventSlim Release { get; } = new ManualResetEventSlim();

        public FeedHttpServer(string folder)
        {
            _folder = folder;
            Url = "http://127.0.0.1:" + LicenseServerStandIn.FreePort() + "/feed/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring("/feed/".Length));
                var slow = relative.StartsWith("slow/");
                var file = Path.Combine(_folder, slow ? relative.Substring(5) : relative);
                if (!File.Exists(file)) { response.StatusCode = 404; return; }
                var bytes = File.ReadAllBytes(file);
                response.ContentLength64 = bytes.Length;
                var first = slow ? Math.Min(65536, bytes.Length) : bytes.Length;
                response.OutputStream.Write(bytes, 0, first);
                response.OutputStream.Flush();
                if (slow) Release.Wait(TimeSpan.FromSeconds(10));
                response.OutputStream.Write(bytes, first, bytes.Length - first);
            }
            catch (Exception) { }
            finally { try { response.Close(); } catch (Exception) { } }
        }

        public void Dispose()
        {
            Release.Set();
            _listener.Close();
        }
    }
}
