/*
 * Sends real HTTP requests through HttpWebRequest and turns each answer that carries a response,
 * error statuses included, into a Response with status code, body text and headers. Get and
 * PostJson are thin wrappers over Send. WaitUntilServing and WaitFor poll on 100 ms steps for up
 * to 200 tries, about 20 seconds, then throw a TimeoutException. FreePort gets an unused loopback
 * port from the OS, and RepoFolder climbs from the test binaries' folder to the nearest folder
 * holding the given name.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests.Common
{
    /// <summary>
    /// Real HTTP requests to a service under test, and the loopback ports it listens on.
    /// </summary>
    public static class Http
    {
        public class Response
        {
            public int Status;
            public string Body;
            public WebHeaderCollection Headers;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding port 0 lets the OS choose; the listener stops at once so the service under
            // test can bind that port.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Response Send(string method, string url, string contentType = null, byte[] body = null, string ichSrc = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // With KeepAlive off, every request opens and closes its own connection.
            request.KeepAlive = false;
            request.Timeout = 30000;
            if (ichSrc != null) request.Headers["ich-src"] = ichSrc;
            if (body != null)
            {
                request.ContentType = contentType;
                using (Stream s = request.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                // Statuses such as 404 or 500 arrive as a WebException with the response attached;
                // they are returned as ordinary results so tests can check them. A refused
                // connection has no response and still throws.
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return new Response { Status = (int)response.StatusCode, Body = reader.ReadToEnd(), Headers = response.Headers };
            }
        }

        public static Response Get(string url)
        {
            return Send("GET", url);
        }

        public static Response PostJson(string url, string json, string ichSrc = null)
        {
            return Send("POST", url, "application/json", Encoding.UTF8.GetBytes(json), ichSrc);
        }

        /// <summary>
        /// Waits until something answers HTTP on the port.
        /// </summary>
        public static void WaitUntilServing(int port)
        {
            for (int i = 0; i < 200; i++)
            {
                try
                {
                    // Any answer counts, even an error status, because Send returns those; only
                    // failures without a response reach the catch and cause a retry.
                    Get("http://127.0.0.1:" + port + "/");
                    return;
                }
                catch (WebException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("nothing serves port " + port);
        }

        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(100);
            // The condition is checked once more, since the loop also ends when its 200 tries run
            // out.
            if (!condition()) throw new TimeoutException("condition not met");
        }

        public static string RepoFolder(string name)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, name))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, name);
        }
    }
}
