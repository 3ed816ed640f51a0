// Stand-in for the Crestron processor's HTTP server and HTTPS client (Crestron.SimplSharp.Net.Http/.Https).
// HttpsClient never reaches the internet: LICENCE_SERVICE_URL (e.g. http://127.0.0.1:8443) takes the place of
// the scheme and host of every request, and without it every request fails.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Crestron.SimplSharp.Net.Http;

namespace Crestron.SimplSharp.Net.Http
{
    public enum ContentSource { ContentString, ContentBytes }

    public class UrlParser
    {
        readonly string _url;
        public UrlParser(string url) { _url = url; }
        public override string ToString() { return _url; }
    }

    public class HttpServerRequest
    {
        public string Path { get; internal set; }
    }

    public class HttpServerHeaders
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        public string ContentType { get; set; }
        public void SetHeaderValue(string name, string value) { Values[name] = value; }
    }

    public class HttpServerResponse
    {
        public HttpServerResponse() { Code = 200; Header = new HttpServerHeaders(); }
        public int Code { get; set; }
        public string ContentString { get; set; }
        public ContentSource ContentSource { get; set; }
        public byte[] ContentBytes { get; set; }
        public HttpServerHeaders Header { get; private set; }
    }

    public class OnHttpRequestArgs : EventArgs
    {
        public HttpServerRequest Request { get; internal set; }
        public HttpServerResponse Response { get; internal set; }
    }

    public delegate void OnHttpRequestHandler(object sender, OnHttpRequestArgs args);

    public class HttpServer : IDisposable
    {
        HttpListener _listener;

        public int Port { get; set; }
        public event OnHttpRequestHandler OnHttpRequest;

        public bool Active
        {
            get { return _listener != null; }
            set
            {
                if (value == Active) return;
                if (!value) { _listener.Close(); _listener = null; return; }
                var listener = new HttpListener();
                listener.Prefixes.Add(string.Format("http://*:{0}/", Port));
                listener.Start();
                _listener = listener;
                Processor.StartThread(() => Serve(listener), "HttpServer");
            }
        }

        void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                var args = new OnHttpRequestArgs { Request = new HttpServerRequest { Path = context.Request.RawUrl }, Response = new HttpServerResponse() };
                var handler = OnHttpRequest;
                if (handler != null) handler(this, args);
                var response = args.Response;
                var body = response.ContentSource == ContentSource.ContentBytes ? response.ContentBytes : Encoding.UTF8.GetBytes(response.ContentString ?? "");
                context.Response.StatusCode = response.Code;
                if (response.Header.ContentType != null) context.Response.ContentType = response.Header.ContentType;
                foreach (var header in response.Header.Values) context.Response.Headers[header.Key] = header.Value;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose() { Active = false; }
    }
}

namespace Crestron.SimplSharp.Net.Https
{
    public enum RequestType { Get, Post }

    public class HttpsHeader
    {
        public HttpsHeader(string name, string value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public class HttpsHeaders
    {
        internal readonly List<HttpsHeader> Items = new List<HttpsHeader>();
        public void AddHeader(HttpsHeader header) { Items.Add(header); }
    }

    public class HttpsClientRequest
    {
        public RequestType RequestType { get; set; }
        public UrlParser Url { get; set; }
        public HttpsHeaders Header { get; set; }
        public string ContentString { get; set; }
    }

    public class HttpsClientResponse
    {
        public int Code { get; internal set; }
        public string ContentString { get; internal set; }
    }

    public class HttpsClient : IDisposable
    {
        readonly System.Net.Http.HttpClient _client = new System.Net.Http.HttpClient();

        public HttpsClientResponse Dispatch(HttpsClientRequest request)
        {
            var service = Environment.GetEnvironmentVariable("LICENCE_SERVICE_URL");
            if (string.IsNullOrEmpty(service))
                throw new InvalidOperationException("No HTTPS service is reachable here: LICENCE_SERVICE_URL is not set");
            var url = service.TrimEnd('/') + new Uri(request.Url.ToString()).PathAndQuery;
            var message = new System.Net.Http.HttpRequestMessage(request.RequestType == RequestType.Post ? System.Net.Http.HttpMethod.Post : System.Net.Http.HttpMethod.Get, url);
            if (request.ContentString != null)
                message.Content = new System.Net.Http.StringContent(request.ContentString, Encoding.UTF8, "application/json");
            if (request.Header != null)
                foreach (var header in request.Header.Items)
                    if (!header.Name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                        message.Headers.TryAddWithoutValidation(header.Name, header.Value);
            using (var response = _client.Send(message))
            using (var reader = new System.IO.StreamReader(response.Content.ReadAsStream()))
                return new HttpsClientResponse { Code = (int)response.StatusCode, ContentString = reader.ReadToEnd() };
        }

        public void Dispose() { _client.Dispose(); }
    }
}
