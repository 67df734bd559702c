using System;
using Norvinia.Configuration;
using Norvinia.Diagnostics;
using Norvinia.Protocol;

namespace netco
{
    /// <summary>
    /// Base of a NETCO service: takes the requests of its IchInterface, POSTed JSON to
    /// HandleIncomingJSONReq and anything else to HandleUnmappedMsgCgi.
    /// </summary>
    public abstract class NetcoServiceBase
    {
        public string _servicename = "";
        public string _processName = "";
        public string _assemblyVersion = "";
        public DateTime DtStarted;
        protected FlexSettings _settings;
        protected IchInterface _ichIf;

        protected virtual void Init()
        {
            DtStarted = DateTime.Now;
            _assemblyVersion = GetType().Assembly.GetName().Version.ToString();
        }

        public NetcoServiceBase()
        {
        }

        public NetcoServiceBase(IchInterface ichif, FlexSettings settings)
        {
            _settings = settings;
            Init();
            Configure(ichif);
        }

        public virtual void Configure(IchInterface ichif)
        {
            _ichIf = ichif;
            _processName = _settings.GetSetting("processname", _processName);
            _ichIf.SetHostProcessName(_processName);
            _ichIf.SetIncomingNetcoReqHandler(new IchInterface.HandleIncomingCybeBexReq(HandleIncomingNetcoReq));
        }

        protected void HandleIncomingNetcoReq(IchRequest ichReq, VariantBody body)
        {
            IchReqHandlerArgs args = new IchReqHandlerArgs();
            args.ichReq = ichReq;
            args.body = body;
            args.pageName = ichReq.context.Request.Url.AbsolutePath.Substring(1);
            args.optUrlParams = ichReq.context.Request.Url.Query.TrimStart('?');
            args.sfunc = ichReq.GetSpecialFunc();
            if (ichReq.context.Request.HttpMethod == "POST") HandleIncomingJSONReq(args);
            else HandleUnmappedMsgCgi(args);
        }

        protected abstract void HandleIncomingJSONReq(IchReqHandlerArgs args);

        protected virtual void HandleUnmappedMsgCgi(IchReqHandlerArgs args)
        {
            Trace.Debug("NetcoSrvcBase.HandleUnmappedMsgCgi pageFile=" + args.pageName + " :: urlParams=" + args.optUrlParams);
            args.responseString = _ichIf.MakeJsonStatus(true, "this is ECHO response from " + _processName + " v" + _assemblyVersion + " @ " + DateTime.Now.ToString() + " Uptime:" + DateTime.Now.Subtract(this.DtStarted).TotalHours.ToString("F3") + " h");
            _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, "");
        }

        /// <summary>
        /// Answers the name, version and uptime of this process.
        /// </summary>
        protected void HandleJSONStatusQuery(IchReqHandlerArgs args)
        {
            string status = "{";
            LightJsmn.AddTextField(false, ref status, "processname", _processName, null);
            LightJsmn.AddTextField(true, ref status, "servicename", _servicename, null);
            LightJsmn.AddTextField(true, ref status, "version", _assemblyVersion, null);
            LightJsmn.AddTextField(true, ref status, "started", DtStarted.ToString("yyyy-MM-dd HH:mm:ss"), null);
            LightJsmn.AddTextField(true, ref status, "uptime_h", DateTime.Now.Subtract(DtStarted).TotalHours.ToString("F3"), null);
            status += " }";
            args.responseString = _ichIf.MakeJsonStatus(true, status);
            _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, "");
        }

        /// <summary>
        /// Answers, then stops the interface, which ends the process's Run.
        /// </summary>
        protected void HandleMsgCgiShutdown(IchReqHandlerArgs args)
        {
            Trace.Msg("NetcoSrvcBase.HandleMsgCgiShutdown( ) - shutdown requested from '" + args.ichReq.src + "'");
            args.responseString = _ichIf.MakeJsonStatus(true, "shutdown of " + _processName + " in progress");
            _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, "");
            _ichIf.Stop();
        }
    }
}
