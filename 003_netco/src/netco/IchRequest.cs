using System.Net;

namespace netco
{
    /// <summary>
    /// One HTTP request to the interface. src and dst come from the ich-src / ich-dst headers while
    /// custom headers are on; else src is the client's address and dst the host process name.
    /// </summary>
    public class IchRequest
    {
        public HttpListenerContext context;
        public string src;
        public string dst;
        public bool answered;

        public IchRequest(HttpListenerContext context, bool customHeaderEnable, string hostProcessName)
        {
            this.context = context;
            if (customHeaderEnable)
            {
                src = context.Request.Headers["ich-src"] ?? "";
                dst = context.Request.Headers["ich-dst"] ?? "";
            }
            else
            {
                src = context.Request.RemoteEndPoint.Address.ToString();
                dst = hostProcessName;
            }
        }

        /// <summary>
        /// Query parameter dfile, "" when there is none.
        /// </summary>
        public string DFile
        {
            get { return context.Request.QueryString["dfile"] ?? ""; }
        }

        public bool IsFile()
        {
            return (context.Request.ContentType ?? "").ToLower().StartsWith("application/octet-stream");
        }

        /// <summary>
        /// First segment of the path: "/msg" gives "msg", "/" gives "".
        /// </summary>
        public string GetSpecialFunc()
        {
            return context.Request.Url.AbsolutePath.TrimStart('/').Split('/')[0];
        }

        /// <summary>
        /// The file that a GET asks for with dfile, else "".
        /// </summary>
        public string GetIchDownloadFile()
        {
            return context.Request.HttpMethod == "GET" ? DFile : "";
        }
    }
}
