// Stand-in, not the real server: the common part of the HTTP stand-ins for TeamCity, BitBucket
// Server and Jira. Listens on one loopback port, checks Basic credentials from the data file and
// answers one request at a time, so the data a stand-in keeps needs no locking.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Stubs {
    abstract class HttpStub {
        readonly HttpListener _listener = new HttpListener();
        readonly string _expectedAuthorization;

        protected HttpStub(JObject config) {
            _listener.Prefixes.Add($"http://127.0.0.1:{(int)config["port"]}/");
            _expectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{config["user"]}:{config["password"]}"));
        }

        public void Start() {
            _listener.Start();
            Task.Run(Serve);
        }

        async Task Serve() {
            while (true) {
                var context = await _listener.GetContextAsync();
                try {
                    if (context.Request.Headers["Authorization"] != _expectedAuthorization) {
                        context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"stand-in\"");
                        Reply(context, 401, "Unauthorized");
                    } else {
                        string body;
                        using (var reader = new StreamReader(context.Request.InputStream)) body = reader.ReadToEnd();
                        Handle(context, context.Request.Url.AbsolutePath, body);
                    }
                } catch (Exception ex) {
                    Reply(context, 500, ex.ToString());
                }
            }
        }

        /// <summary>Answers one authorized request; path is the URL's path without its query.</summary>
        protected abstract void Handle(HttpListenerContext context, string path, string body);

        protected static void Reply(HttpListenerContext context, int status, string body, string contentType = "text/plain") {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        protected static void ReplyJson(HttpListenerContext context, JToken json) => Reply(context, 200, json.ToString(), "application/json");
    }
}
