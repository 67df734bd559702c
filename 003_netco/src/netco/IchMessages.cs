/*
 * Defines hub message contents and the frames that turn them into JSON text and back.
 * IchMsgBaseContent holds the common header fields, and IchMsgAuthContent adds login fields.
 * CybeBexBaseFrame parses text with LightJsmn and fills content through the virtual
 * ExtractContent. It writes the content back through ToStringJSONOnlyHeaders and
 * ToStringJSONOnlyData, which ToStringJSON wraps in braces. CybeBexAuthFrame overrides GetContent
 * to return its own Content field, so base extraction and output both act on the auth object.
 * Parse here strips no brackets, unlike the DS frames.
 */
using System;
using Norvinia.Protocol;

namespace netco
{
    // ========================= 
    public class IchMsgBaseContent
    {
	    public const string ctrnid = "trnid";
        public const string cverb = "verb";
        public const string cverbattr = "verbattr";
        public const string cstatus = "status";
        public const string cerror = "error";
        public const string cmessage = "message";
    	
        public DateTime c_ts;

        public string trnid;
        public string verb;
        public string verbattr;
        public string status;
        public string error;
        public string message;
	
        public IchMsgBaseContent()
        {
        }
    }

    /// <summary>
    /// Inherits the header fields, so a single object carries both the header and the login values
    /// of an auth message.
    /// </summary>
    public class IchMsgAuthContent : IchMsgBaseContent
	{
		public const string coriginip = "originip";
		public const string cservicename = "servicename";
		public const string cusername = "username";
		public const string cpassword = "password";
		public const string cnewpassword = "newpassword";
		public const string cauthstatus = "authstatus";
		public const string csecuresessionid = "securesessionid";
		public const string cgroupinfo = "groupinfo";
		public const string cuserinfo = "userinfo";	

		public string origin_ip;
		public string servicename;
		public string username;
		public string password;
		public string newpassword;
		public string authstatus;
		public string securesessionid;
		/// <summary>
		/// Holds JSON text that ToStringJSONOnlyHeaders in the auth frame pastes in without quotes.
		/// </summary>
		public string groupinfo_json;
		public string userinfo_json;

		public IchMsgAuthContent()
		{
		}
	}

    // ============================= BASE frame
    public class CybeBexBaseFrame
    {
        public LightJsmn jsonp;

        /// <summary>
        /// Read only by the base GetContent; subclasses that override GetContent ignore it.
        /// </summary>
        private IchMsgBaseContent _content;

        public CybeBexBaseFrame()
        {
            jsonp = new LightJsmn();
        }
        
        public void SetContent(IchMsgBaseContent content)
        {
            _content = content;
        }

        public virtual IchMsgBaseContent GetContent()
        {
            return _content;
        }
               
        /// <summary>
        /// Creates a base content object when none is set, so a plain base frame can parse without
        /// a SetContent call first.
        /// </summary>
        protected virtual void ExtractContent()
        {
            IchMsgBaseContent frmContent = this.GetContent();
            if (frmContent == null)
            {
                frmContent = new IchMsgBaseContent();
                SetContent(frmContent);
            }

            frmContent.verb = jsonp.TryGetStringValue(IchMsgBaseContent.cverb);
            frmContent.verbattr = jsonp.TryGetStringValue(IchMsgBaseContent.cverbattr);
            frmContent.error = jsonp.TryGetStringValue(IchMsgBaseContent.cerror);
            frmContent.trnid = jsonp.TryGetStringValue(IchMsgBaseContent.ctrnid);
            frmContent.message = jsonp.TryGetStringValue(IchMsgBaseContent.cmessage);
            frmContent.status = jsonp.TryGetStringValue(IchMsgBaseContent.cstatus);
        }

        /// <summary>
        /// On success this calls the virtual ExtractContent, so a subclass override fills its extra
        /// fields as part of parsing.
        /// </summary>
        protected bool Parse(string jsonMsg)
        {
            LightJsmn.jsmnerr_t status = jsonp.Parse(jsonMsg);
            if (status != LightJsmn.jsmnerr_t.JSMN_SUCCESS)
                return false;

            ExtractContent();
            return true;
        }

        public virtual bool FromJSONMessage(string jsonMsg)
        {
            return Parse(jsonMsg);
        }

        public virtual void FromParsedJSON(LightJsmn parsedJson)
        {
            this.jsonp = parsedJson;
            ExtractContent();
        }

        /// <summary>
        /// Reads the header fields through the virtual GetContent, so in the auth frame they come
        /// from Content.
        /// </summary>
        public virtual string ToStringJSONOnlyHeaders(string s)
        {
            string str = "";

            LightJsmn.AddTextField(false, ref str, IchMsgBaseContent.ctrnid, this.GetContent().trnid, s);
            LightJsmn.AddTextField(true, ref str, IchMsgBaseContent.cverb, this.GetContent().verb, s);
            LightJsmn.AddTextField(true, ref str, IchMsgBaseContent.cverbattr, this.GetContent().verbattr, s);
            LightJsmn.AddTextField(true, ref str, IchMsgBaseContent.cstatus, this.GetContent().status, s);
            LightJsmn.AddTextField(true, ref str, IchMsgBaseContent.cerror, this.GetContent().error, s);
            LightJsmn.AddTextField(true, ref str, IchMsgBaseContent.cmessage, this.GetContent().message, s);
            return str;
        }

        public virtual string ToStringJSONOnlyData(string s)
        {
            return "";
        }

        /// <summary>
        /// Assembles "{ " plus the headers plus the data plus "}", with a null format passed to
        /// both parts.
        /// </summary>
        public string ToStringJSON()
        {
            string str = "{ ";
            str += ToStringJSONOnlyHeaders(null);
            str += ToStringJSONOnlyData(null);
            str += "}";
            return str;
        }

        public string ToStringJSON(string sformat)
        {
            string str = "{ ";
            str += ToStringJSONOnlyHeaders(sformat);
            str += ToStringJSONOnlyData(sformat);
            str += "}";
            return str;
        }
    
    }

    // ============================= AUTH
    public class CybeBexAuthFrame : CybeBexBaseFrame
    {
        /// <summary>
        /// Initialized with the frame, so GetContent returns this object unless SetContent replaces
        /// it.
        /// </summary>
        public IchMsgAuthContent Content = new IchMsgAuthContent();

        public CybeBexAuthFrame()
        {
        }

        /// <summary>
        /// Field initializers run before this body, so Content already exists when the parse fills
        /// it. The parse result is dropped.
        /// </summary>
        public CybeBexAuthFrame(string fromJsonMessage)
        {
            FromJSONMessage(fromJsonMessage);
        }

        public override IchMsgBaseContent GetContent()
        {
            return this.Content;
        }

        /// <summary>
        /// Points both Content and the base _content at the same object, so both GetContent paths
        /// agree.
        /// </summary>
        public void SetContent(IchMsgAuthContent newContent)
        {
            Content = newContent;
            base.SetContent(Content);
        }


        protected override void ExtractContent()
        {
            // The cast holds because GetContent returns Content, which is typed IchMsgAuthContent.
            // Content is null only after SetContent(null).
            IchMsgAuthContent frmContent = (IchMsgAuthContent)this.GetContent();
            if (frmContent == null)
            {
                frmContent = new IchMsgAuthContent();
                // The argument's static type is IchMsgAuthContent, so this call binds to the
                // overload that also sets Content.
                SetContent(frmContent);
            }

            // Base extraction reads through the virtual GetContent, so the header fields land in
            // the same frmContent before the auth fields are added.
            base.ExtractContent();
            
            frmContent.origin_ip = jsonp.TryGetStringValue(IchMsgAuthContent.coriginip);
            frmContent.servicename = jsonp.TryGetStringValue(IchMsgAuthContent.cservicename);
            frmContent.username = jsonp.TryGetStringValue(IchMsgAuthContent.cusername);
            frmContent.password = jsonp.TryGetStringValue(IchMsgAuthContent.cpassword);
            frmContent.newpassword = jsonp.TryGetStringValue(IchMsgAuthContent.cnewpassword);
            frmContent.authstatus = jsonp.TryGetStringValue(IchMsgAuthContent.cauthstatus);
            frmContent.securesessionid = jsonp.TryGetStringValue(IchMsgAuthContent.csecuresessionid);
            frmContent.groupinfo_json = jsonp.TryGetStringValue(IchMsgAuthContent.cgroupinfo);
            frmContent.userinfo_json = jsonp.TryGetStringValue(IchMsgAuthContent.cuserinfo);
        }

        /// <summary>
        /// Parse already runs ExtractContent on success. The call below runs it again against the
        /// same parse, which rewrites the same values.
        /// </summary>
        public override bool FromJSONMessage(string jsonMsg)
        {
            bool parsed = Parse(jsonMsg);
            if (!parsed)
                return false;
            ExtractContent();
            return true;
        }

        public override string ToStringJSONOnlyHeaders(string s)
        {
            // The literal ", " joins the base header list to the auth list. The first auth field
            // then passes false, just as the base's first field does.
            string str = base.ToStringJSONOnlyHeaders(s) + ", ";

            LightJsmn.AddTextField(false, ref str, IchMsgAuthContent.coriginip, this.Content.origin_ip, s);
            LightJsmn.AddTextField(true, ref str, IchMsgAuthContent.cservicename, this.Content.servicename, s);
            LightJsmn.AddTextField(true, ref str, IchMsgAuthContent.cusername, this.Content.username, s);
            LightJsmn.AddTextField(true, ref str, IchMsgAuthContent.cpassword, this.Content.password, s);
            LightJsmn.AddTextField(true, ref str, IchMsgAuthContent.cnewpassword, this.Content.newpassword, s);
            LightJsmn.AddTextField(true, ref str, IchMsgAuthContent.cauthstatus, this.Content.authstatus, s);
            LightJsmn.AddTextField(true, ref str, IchMsgAuthContent.csecuresessionid, this.Content.securesessionid, s);

            // Added without quotes, userinfo before groupinfo, and left out when null or empty.
            // For example, a userinfo_json of {"id":1} adds , "userinfo" : {"id":1}.
            if (!string.IsNullOrEmpty(this.Content.userinfo_json))
                str += ", \"userinfo\" : " + this.Content.userinfo_json;
            
            if (!string.IsNullOrEmpty(this.Content.groupinfo_json))
                str += ", \"groupinfo\" : " + this.Content.groupinfo_json;
            return str;
        }

        /// <summary>
        /// Adds no fields of its own, so the base result, an empty string, is all the data part
        /// contains.
        /// </summary>
        public override string ToStringJSONOnlyData(string s)
        {
            return base.ToStringJSONOnlyData(s);
        }
    }

}
