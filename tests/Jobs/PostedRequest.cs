using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using Newtonsoft.Json.Linq;

namespace Obnevio.Tests.Jobs
{
    // A request as the server hands it to a handler that reads it itself (body, content type,
    // user agent, path info): made the current one, with the session of the log-in when given.
    internal sealed class PostedRequest : SimpleWorkerRequest
    {
        private readonly string _verb, _contentType, _userAgent, _pathInfo, _cookie;
        private readonly byte[] _body;
        private readonly MemoryStream _sent = new MemoryStream();

        static PostedRequest()
        {
            // The application path and settings the test process stands in with.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(LoggedInSession).TypeHandle);
        }

        private PostedRequest(string page, string query, string verb, string contentType, byte[] body, string userAgent, string pathInfo, string cookie)
            : base("/", AppDomain.CurrentDomain.BaseDirectory, page, query, TextWriter.Null)
        {
            _verb = verb; _contentType = contentType; _body = body ?? new byte[0];
            _userAgent = userAgent; _pathInfo = pathInfo ?? ""; _cookie = cookie;
        }

        /// <summary>The context of the request, made the current one.</summary>
        public static HttpContext Start(LoggedInSession login, string page, string query = "", string verb = "GET", string contentType = null,
            byte[] body = null, string userAgent = "Tests", string pathInfo = null, string cookie = null)
        {
            var request = new PostedRequest(page, query, verb, contentType, body, userAgent, pathInfo, cookie);
            var context = new HttpContext(request);
            context.Items[typeof(PostedRequest)] = request;
            if (login != null)
            {
                SessionStateUtility.AddHttpSessionStateToContext(context, SessionStateUtility.GetHttpSessionStateFromContext(login.Context));
            }
            HttpContext.Current = context;
            return context;
        }

        /// <summary>A handler method called as the client calls it (the arguments posted as JSON to page/method); the reply. The log-in's request is the current one again.</summary>
        public static JObject Call(LoggedInSession login, IHttpHandler handler, string page, string args)
        {
            HttpContext context = Start(login, page, verb: "POST", contentType: "application/json", body: Json("{\"args\":" + args + "}"));
            handler.ProcessRequest(context);
            HttpContext.Current = login?.Context;
            return JObject.Parse(Output(context));
        }

        /// <summary>A JSON body.</summary>
        public static byte[] Json(string json) => Encoding.UTF8.GetBytes(json);

        /// <summary>A multipart body with one file, and its content type.</summary>
        public static byte[] Multipart(string fileName, byte[] data, out string contentType)
        {
            const string boundary = "----jobtests";
            contentType = "multipart/form-data; boundary=" + boundary;
            var body = new MemoryStream();
            byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + fileName +
                "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            body.Write(head, 0, head.Length);
            body.Write(data, 0, data.Length);
            body.Write(tail, 0, tail.Length);
            return body.ToArray();
        }

        /// <summary>What the handler wrote.</summary>
        public static byte[] OutputBytes(HttpContext context)
        {
            context.Response.Flush();
            return ((PostedRequest)context.Items[typeof(PostedRequest)])._sent.ToArray();
        }

        /// <summary>What the handler wrote, as text.</summary>
        public static string Output(HttpContext context) => Encoding.UTF8.GetString(OutputBytes(context));

        public override void SendResponseFromMemory(byte[] data, int length) => _sent.Write(data, 0, length);

        public override void SendResponseFromMemory(IntPtr data, int length)
        {
            byte[] copy = new byte[length];
            System.Runtime.InteropServices.Marshal.Copy(data, copy, 0, length);
            _sent.Write(copy, 0, length);
        }

        public override string MapPath(string path) =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, (path ?? "").TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));

        public override string GetHttpVerbName() => _verb;
        public override string GetPathInfo() => _pathInfo;
        public override byte[] GetPreloadedEntityBody() => _body;
        public override int GetPreloadedEntityBodyLength() => _body.Length;
        public override bool IsEntireEntityBodyIsPreloaded() => true;
        public override int ReadEntityBody(byte[] buffer, int size) => 0;

        public override string GetKnownRequestHeader(int index)
        {
            switch (index)
            {
                case HeaderContentType: return _contentType;
                case HeaderContentLength: return _body.Length.ToString();
                case HeaderUserAgent: return _userAgent;
                case HeaderCookie: return _cookie;
                default: return base.GetKnownRequestHeader(index);
            }
        }
    }
}
