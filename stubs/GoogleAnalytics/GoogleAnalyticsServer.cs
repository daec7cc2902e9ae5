// Stand-in for Google Analytics' Measurement Protocol endpoints (POST /collect and /batch), which can't be reached here.
// It checks each hit's required parameters and the protocol's size limits, prints the hits it accepts and keeps them;
// it collects no reports. Start it with: dotnet run --project stubs/GoogleAnalytics [prefix]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace GoogleAnalytics
{
    public class GoogleAnalyticsServer
    {
        private static readonly string[] requiredParameters = { "v", "tid", "cid", "t" };

        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// Accepted hits, each as its path, a space and the hit
        /// </summary>
        public readonly List<string> Hits = new List<string>();

        /// <summary>
        /// Number of requests answered, accepted or not
        /// </summary>
        public int Requests;

        /// <summary>
        /// Listens on the prefix, such as http://127.0.0.1:8080/
        /// </summary>
        public GoogleAnalyticsServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            new GoogleAnalyticsServer(args.Length > 0 ? args[0] : "http://127.0.0.1:8080/").Start();
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts answering requests in the background
        /// </summary>
        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                lock (Hits)
                {
                    Requests++;
                    context.Response.StatusCode = Accept(context.Request.HttpMethod, context.Request.Url.AbsolutePath, body);
                }

                context.Response.Close();
            }
        }

        private int Accept(string method, string path, string body)
        {
            // Google Analytics answers GET on /collect, and answers malformed or oversized hits
            // with 2xx, not 400, 404 or 413.
            if (method != "POST" || (path != "/collect" && path != "/batch"))
            {
                return 404;
            }

            string[] hits = path == "/batch" ? body.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries) : new[] { body };

            if (Encoding.UTF8.GetByteCount(body) > (path == "/batch" ? 16384 : 8192) ||
                hits.Length > 20 ||
                hits.Any(hit => Encoding.UTF8.GetByteCount(hit) > 8192))
            {
                return 413;
            }

            if (!hits.All(hit => requiredParameters.All(name => hit.Split('&').Any(pair => pair.StartsWith(name + "=") && pair.Length > name.Length + 1))))
            {
                return 400;
            }

            foreach (string hit in hits)
            {
                Console.WriteLine(path + " " + hit);
                Hits.Add(path + " " + hit);
            }

            return 200;
        }
    }
}
