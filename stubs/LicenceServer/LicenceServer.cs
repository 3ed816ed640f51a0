// Stand-in for the licensing service: an HTTP server on this machine that refuses every request with
// the error body the licensing code reads. The HttpsClient stand-in reaches it through LICENCE_SERVICE_URL.
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace AppleTvStandIn
{
    public sealed class LicenceServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();

        public LicenceServer(int port)
        {
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                Console.WriteLine("[licence] {0} {1}: refused", context.Request.HttpMethod, context.Request.Url.AbsolutePath);
                var body = Encoding.UTF8.GetBytes("{\"code\":\"LICENCE_INVALID\",\"message\":\"No licence is held for this processor\"}");
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose() { _listener.Close(); }
    }
}
