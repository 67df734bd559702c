using System;

namespace netco
{
    /// <summary>
    /// Fields of a controller JSON message, read and written by PelviLioMsgFrame.
    /// </summary>
    public class ControllerMsgContent
    {
        public string trnid;
        public string verb;
        public string verbattr;
        public string status;
        public string error;
        public string opt1;
        public DateTime c_ts = DateTime.Now;
    }
}
