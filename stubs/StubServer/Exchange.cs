// Stand-in server (see Program.cs): one request and its answer.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public class Exchange
    {
        private readonly HttpListenerContext context;

        public Exchange(HttpListenerContext context)
        {
            this.context = context;
            Method = context.Request.HttpMethod;
            Path = context.Request.Url.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray();
            using (var body = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(body);
                Body = body.ToArray();
            }
        }

        public string Method { get; private set; }

        /// <summary>
        /// Path segments below the service's prefix.
        /// </summary>
        public string[] Path { get; set; }

        public byte[] Body { get; private set; }

        public string Text
        {
            get { return Encoding.UTF8.GetString(Body); }
        }

        public JObject Json
        {
            get { return (JObject)State.Parse(Text); }
        }

        public string Query(string name)
        {
            return context.Request.QueryString[name];
        }

        public string Header(string name)
        {
            return context.Request.Headers[name];
        }

        public void Send(int status, JToken body, string reason = null)
        {
            Send(status, Encoding.UTF8.GetBytes(body.ToString()), "application/json", reason);
        }

        public void Send(int status, string message)
        {
            Send(status, Encoding.UTF8.GetBytes(message), "text/plain", null);
        }

        public void Send(int status, byte[] content, string contentType, string reason)
        {
            context.Response.StatusCode = status;
            if (reason != null)
                context.Response.StatusDescription = reason;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content, 0, content.Length);
            context.Response.Close();
        }
    }
}
