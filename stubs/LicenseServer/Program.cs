using System;
using System.IO;
using System.Net;
using System.Text;

namespace LicenseServer
{
    /// <summary>
    /// Stand-in for the licence server, which cannot be had here. It listens on 127.0.0.1 at the
    /// port given as the argument (default 8765), answers the connectivity check (GET /ping) and
    /// refuses every verify and bind (POST /verify, /bind) with an error message. It never lets a
    /// code through. The buy page (GET /buy) says that nothing can be bought here.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("licence server stand-in on port {0}", port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                string body, type = "application/json";
                if (context.Request.HttpMethod == "GET" && path == "/buy")
                {
                    context.Response.StatusCode = 200;
                    type = "text/html; charset=utf-8";
                    body = "<html><body><p>Nothing can be bought here.</p></body></html>";
                }
                else if (context.Request.HttpMethod == "GET" && path == "/ping")
                {
                    context.Response.StatusCode = 200;
                    body = "{\"Message\":\"ok\"}";
                }
                else if (context.Request.HttpMethod == "POST" && (path == "/verify" || path == "/bind"))
                {
                    new StreamReader(context.Request.InputStream).ReadToEnd();
                    context.Response.StatusCode = 403;
                    body = "{\"Message\":\"The licence code could not be verified: this licence server accepts no codes.\"}";
                }
                else
                {
                    context.Response.StatusCode = 404;
                    body = "{\"Message\":\"Not found.\"}";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = type;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
