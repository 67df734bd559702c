using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Norvinia.Diagnostics;
using Norvinia.Protocol;

namespace netco
{
    /// <summary>
    /// The HTTP interface of a NETCO process: serves http://*:port/ and runs the handler of each
    /// request on a pool thread.
    /// </summary>
    public class IchInterface
    {
        public delegate void HandleIncomingCybeBexReq(IchRequest ichReq, VariantBody body);

        public enum RespStatus
        {
            OK = 200,
            NotFound = 404,
            InternalServerError = 500
        }

        public class IchContentType
        {
            public string ContentType;

            public override string ToString()
            {
                return ContentType;
            }
        }

        public bool customHeaderEnable;

        private string _hostProcessName = "";
        private HandleIncomingCybeBexReq _handler;
        private HttpListener _listener = new HttpListener();
        private ManualResetEvent _stopped = new ManualResetEvent(false);

        public IchInterface(int port, bool customHeaderEnable)
        {
            this.customHeaderEnable = customHeaderEnable;
            _listener.Prefixes.Add("http://*:" + port + "/");
        }

        public void SetHostProcessName(string processName)
        {
            _hostProcessName = processName;
        }

        public void SetIncomingNetcoReqHandler(HandleIncomingCybeBexReq handler)
        {
            _handler = handler;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        /// <summary>
        /// Blocks until Stop has ended the listening.
        /// </summary>
        public void WaitForStop()
        {
            _stopped.WaitOne();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(state => Serve(context));
                }
                catch (Exception e)
                {
                    if (_listener.IsListening) Trace.Error("IchInterface.Listen( ) - " + e.Message);
                }
            }
            _stopped.Set();
        }

        private void Serve(HttpListenerContext context)
        {
            IchRequest ichReq = new IchRequest(context, customHeaderEnable, _hostProcessName);
            try
            {
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                Trace.Debug("IchInterface.Serve( ) " + context.Request.HttpMethod + " " + context.Request.RawUrl + " from '" + ichReq.src + "'");
                if (_handler != null) _handler(ichReq, new VariantBody(body.ToArray(), context.Request.ContentType));
            }
            catch (Exception e)
            {
                Trace.Error("IchInterface.Serve( ) - request handler failed: " + e.ToString());
                if (!ichReq.answered) SendResponse(ref ichReq, MakeJsonStatus(false, "request failed at " + _hostProcessName, e.Message), RespStatus.InternalServerError, "");
            }
            if (!ichReq.answered) Send(ichReq, new byte[0], RespStatus.OK, "text/plain", null);
        }

        public string MakeJsonStatus(bool ok, string message)
        {
            return MakeJsonStatus(ok, message, "");
        }

        /// <summary>
        /// { "status": "ok"|"error", "message": ..., "error": ... }; a message that holds JSON goes in
        /// raw.
        /// </summary>
        public string MakeJsonStatus(bool ok, string message, string error)
        {
            string str = "{";
            LightJsmn.AddTextField(false, ref str, "status", ok ? "ok" : "error", null);
            LightJsmn.AddTextField(true, ref str, "message", message, null);
            LightJsmn.AddTextField(true, ref str, "error", error, null);
            str += " }";
            return str;
        }

        /// <summary>
        /// Sends text; content type "" is application/json.
        /// </summary>
        public void SendResponse(ref IchRequest ichReq, string text, RespStatus status, string contentType)
        {
            Send(ichReq, Encoding.UTF8.GetBytes(text ?? ""), status, contentType == "" ? "application/json" : contentType, null);
        }

        public void SendResponseJsonOk(ref IchRequest ichReq, string json)
        {
            SendResponse(ref ichReq, json, RespStatus.OK, "application/json");
        }

        /// <summary>
        /// Sends text as an attachment; content type "" is text/plain, file name "" names it after
        /// the host process.
        /// </summary>
        public void SendResponseAsFile(ref IchRequest ichReq, string text, RespStatus status, string contentType, string fileName)
        {
            if (fileName == "") fileName = _hostProcessName + ".txt";
            Send(ichReq, Encoding.UTF8.GetBytes(text ?? ""), status, contentType == "" ? "text/plain" : contentType, fileName);
        }

        /// <summary>
        /// Sends the bytes of the file at path; 404 when it is missing.
        /// </summary>
        public void SendFileResponse(ref IchRequest ichReq, string path, string contentType)
        {
            if (!File.Exists(path))
            {
                Trace.Error("IchInterface.SendFileResponse( ) - file '" + path + "' not found");
                SendResponse(ref ichReq, MakeJsonStatus(false, "request processed at " + _hostProcessName, "file not found"), RespStatus.NotFound, "");
                return;
            }
            Send(ichReq, File.ReadAllBytes(path), RespStatus.OK, contentType, null);
        }

        /// <summary>
        /// The MIME type of a file by its extension.
        /// </summary>
        public IchContentType GetContentType(string fileName)
        {
            return new IchContentType { ContentType = MimeMapping.GetMimeMapping(fileName) };
        }

        private void Send(IchRequest ichReq, byte[] content, RespStatus status, string contentType, string attachmentName)
        {
            ichReq.answered = true;
            HttpListenerResponse response = ichReq.context.Response;
            try
            {
                response.StatusCode = (int)status;
                response.ContentType = contentType;
                if (attachmentName != null) response.AddHeader("Content-Disposition", "attachment; filename=\"" + attachmentName + "\"");
                if (customHeaderEnable)
                {
                    response.AddHeader("ich-src", _hostProcessName);
                    response.AddHeader("ich-dst", ichReq.src);
                }
                response.ContentLength64 = content.Length;
                response.OutputStream.Write(content, 0, content.Length);
                response.Close();
            }
            catch (Exception e)
            {
                Trace.Error("IchInterface.Send( ) - answering '" + ichReq.src + "' failed: " + e.Message);
            }
        }
    }
}
