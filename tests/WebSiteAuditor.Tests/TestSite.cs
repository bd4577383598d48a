/*
 * Serves a fixed set of pages over HttpListener on a free loopback port. Each request is answered
 * on its own task, so a request that is held back does not stall the others. The constructor
 * builds the page table, picks both ports and starts Serve. Answer records every path in
 * Requested; for the held page it signals HeldRequested before blocking on Release, and then it
 * writes the page or a 404. Dispose sets Release before closing the listener, so an answer that is
 * blocked can still finish.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WebSiteAuditor.Tests
{
    /// <summary>
    /// A small site served on 127.0.0.1; when holding, the page "held.html" is answered only once Release is set.
    /// </summary>
    internal class TestSite : IDisposable
    {
        /// <summary>
        /// Url ends with a slash and is registered as the listener's only prefix, so every path on
        /// that port reaches Answer.
        /// </summary>
        public string Url;
        /// <summary>
        /// A loopback URL whose port was free a moment earlier and is left unbound, so a request to
        /// it gets no HTTP response at all.
        /// </summary>
        public string ClosedPortUrl;
        public ManualResetEventSlim Release;
        /// <summary>
        /// Answer sets this as the held request arrives and before it blocks, so a test can act
        /// while that request is still in flight.
        /// </summary>
        public ManualResetEventSlim HeldRequested = new ManualResetEventSlim(false);
        /// <summary>
        /// Paths in order of arrival. Answer locks the list itself because answer tasks run
        /// concurrently.
        /// </summary>
        public List<string> Requested = new List<string>();

        private HttpListener listener = new HttpListener();
        private Dictionary<string, string> pages = new Dictionary<string, string>();

        public TestSite(bool isHolding)
        {
            Release = new ManualResetEventSlim(!isHolding);
            // Binding to port 0 lets the system choose a free port, and stopping at once leaves
            // nothing listening there.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            ClosedPortUrl = "http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port + "/closed.html";
            closed.Stop();

            // The home page links one icon, one stylesheet, one script, one RSS link and one
            // image, plus a relative anchor, an offsite anchor, an XML sitemap and a path that is
            // not in the table, which therefore answers 404.
            pages["/"] = "<html><head><title>Home</title><meta name=\"description\" content=\"Home page\"><meta name=\"keywords\" content=\"home\">" +
                "<link rel=\"icon\" href=\"/favicon.ico\"><link rel=\"stylesheet\" href=\"style.css\"><script src=\"/app.js\"></script>" +
                "<link rel=\"alternate\" href=\"/rss.xml\"></head><body><img src=\"logo.png\"><a href=\"about.html\">About</a>" +
                "<a href=\"http://offsite.test/page\">Off</a><a href=\"/sitemap.xml\">Map</a><a href=\"/missing.html\">Missing</a></body></html>";
            // About links back to the home page, which has already been seen, and on to the held
            // page and the closed port. Only held.html leads on to after.html.
            pages["/about.html"] = "<html><head><title>About</title><meta name=\"description\" content=\"About page\"><meta name=\"keywords\" content=\"about\"></head>" +
                "<body><a href=\"/\">Home</a><a href=\"held.html\">Held</a><a href=\"" + ClosedPortUrl + "\">Closed</a></body></html>";
            pages["/held.html"] = "<html><head><title>Held</title></head><body><a href=\"after.html\">After</a></body></html>";
            pages["/after.html"] = "<html><head><title>After</title></head></html>";
            pages["/favicon.ico"] = "icon";
            pages["/style.css"] = "body {}";
            pages["/app.js"] = "var a;";
            pages["/logo.png"] = "png";
            pages["/rss.xml"] = "<rss></rss>";
            pages["/sitemap.xml"] = "<urlset></urlset>";

            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                // The task is not awaited, so the loop can accept the next request while a held
                // one waits on Release.
                Task answer = Task.Run(delegate { Answer(context); });
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            lock (Requested)
            {
                Requested.Add(path);
            }
            if (path == "/held.html")
            {
                HeldRequested.Set();
                Release.Wait();
            }

            HttpListenerResponse response = context.Response;
            string page;
            if (!pages.TryGetValue(path, out page))
            {
                response.StatusCode = 404;
                page = "Not Found";
            }
            // For example, /missing.html gets a 404 but still the HTML type, /rss.xml gets
            // application/xml and /logo.png gets application/octet-stream.
            response.ContentType = path.EndsWith(".xml") ? "application/xml" : (path.EndsWith("/") || path.EndsWith(".html") ? "text/html; charset=utf-8" : "application/octet-stream");
            // Only the home page carries cookie and cache headers. Date is not set here.
            if (path == "/")
            {
                response.Headers.Add("Set-Cookie", "visit=1");
                response.Headers.Add("Last-Modified", "Tue, 01 Dec 2026 10:00:00 GMT");
                response.Headers.Add("Expires", "Thu, 31 Dec 2026 10:00:00 GMT");
            }
            // Errors while writing or closing are swallowed, so a dropped connection does not
            // fault the answer task.
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(page);
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            // Setting Release first lets any Answer blocked on held.html return before the
            // listener closes.
            Release.Set();
            listener.Close();
        }
    }
}
