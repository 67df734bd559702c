using System;
using Norvinia.Protocol;
using Norvinia.Diagnostics;

namespace netco
{
    // ==============================================================================================
    public class DSUserResponseFrame
    {
        public LightJsmn jsonp;
        public DsUserResponseContent Content = new DsUserResponseContent();

        public DSUserResponseFrame()
        {
            jsonp = new LightJsmn();
        }

        public DSUserResponseFrame(string fromJsonMessage)
        {
            jsonp = new LightJsmn();

            FromJSONMessage(fromJsonMessage);
        }

        public DsUserResponseContent GetContent()
        {
            return this.Content;
        }

        public void SetContent(DsUserResponseContent newContent)
        {
            this.Content = newContent;
        }
        /// <summary>
        /// Parse only tokenizes; content is read separately by ExtractContent, so a failed parse
        /// leaves Content unchanged.
        /// </summary>
        protected bool Parse(string jsonMsg)
        {   
            // A reply wrapped in a top-level array is cut down to its first element text. Example:
            // "[{...}]" becomes "{...}". Only the last ']' is searched, so text after it is
            // dropped.
            if( jsonMsg.IndexOf("[") == 0 )
            {
                int idx = jsonMsg.LastIndexOf("]");
                // A message that starts with '[' but has no ']' is cut off, so it does not parse.
                if (idx < 0) return false;
                jsonMsg = jsonMsg.Substring(1, idx - 1);

                Trace.Debug("DsMessages:DSUserResponseFrame.Parse( ) : adj.JSON length = " + jsonMsg.Length); 
            }
            
            LightJsmn.jsmnerr_t status = jsonp.Parse(jsonMsg);
            if (status != LightJsmn.jsmnerr_t.JSMN_SUCCESS)
                return false;

            return true;
        }

        protected void ExtractContent()
        {
            DsUserResponseContent frmContent = this.GetContent();

            frmContent.verb = jsonp.TryGetStringValue("verb");
            frmContent.verbattr = jsonp.TryGetStringValue("verbattr");

            frmContent.status = jsonp.TryGetStringValue("status");
            frmContent.ts = jsonp.TryGetStringValue("ts");
            frmContent.error = jsonp.TryGetStringValue("error");
            // Read with the key "read[0]." in the same dotted-path form as the fields below.
            frmContent.read = jsonp.TryGetStringValue("read[0].");
            
            // A missing _id gives 0, so 0 cannot be told apart from an absent user.
            frmContent.user_id = jsonp.TryGetIntValue("read[0]._id", 0);
            frmContent.user_username = jsonp.TryGetStringValue("read[0].username");
            frmContent.user_password = jsonp.TryGetStringValue("read[0].password");
            frmContent.user_firstname = jsonp.TryGetStringValue("read[0].firstname");
            frmContent.user_lastname = jsonp.TryGetStringValue("read[0].lastname");

            // A missing session timeout falls back to 600 seconds.
            frmContent.user_tmo_session_s = jsonp.TryGetIntValue("read[0].tmo_session_s", 600);
            frmContent.user_url_landing = jsonp.TryGetStringValue("read[0].url_landing");
            frmContent.user_url_last = jsonp.TryGetStringValue("read[0].url_last");

            // Both the group value and its nested _id are read; which one is filled depends on how
            // the store returns grp_id.
            frmContent.user_group = jsonp.TryGetStringValue("read[0].grp_id");
            frmContent.user_group_id = jsonp.TryGetStringValue("read[0].grp_id._id");

            // Lowercased so callers can compare status without case; a missing status reads as "".
            frmContent.status = frmContent.status.ToLower();
        }
        
        public bool FromJSONMessage(string jsonMsg)
        {
            bool parsed = Parse(jsonMsg);
            if (!parsed)
                return false;
            ExtractContent();
            return true;
        }
        
        /// <summary>
        /// The caller's parsed object is kept, not copied; later Parse calls on this frame reuse
        /// it.
        /// </summary>
        public virtual void FromParsedJSON(LightJsmn parsedJson)
        {
		    this.jsonp = parsedJson;
		    ExtractContent();
        }
        
        // ==============================  Output 
        public string ToStringUserInfo(string s)
        {
            string stmp = " {";

            // The first field passes false so no leading comma is added; the rest pass true.
            LightJsmn.AddIntField(false, ref stmp, "read[0]._id".Replace("read[0].", ""), Content.user_id, s);
            LightJsmn.AddTextField(true, ref stmp, "read[0].username".Replace("read[0].", ""), Content.user_username, s);
            LightJsmn.AddTextField(true, ref stmp, "read[0].firstname".Replace("read[0].", ""), Content.user_firstname, s);
            LightJsmn.AddTextField(true, ref stmp, "read[0].lastname".Replace("read[0].", ""), Content.user_lastname, s);
            LightJsmn.AddIntField(true, ref stmp, "read[0].tmo_session_s".Replace("read[0].", ""), Content.user_tmo_session_s, s);
            LightJsmn.AddTextField(true, ref stmp, "read[0].url_landing".Replace("read[0].", ""), Content.user_url_landing, s);
            LightJsmn.AddTextField(true, ref stmp, "read[0].url_last".Replace("read[0].", ""), Content.user_url_last, s);

            stmp += " } ";
            return stmp;
        }

        public string ToStringJSONOnlyHeaders(string s)
        {
            string stmp = "";
            return stmp;
        }
        
        /// <summary>
        /// Gives "{ }" because no header fields are written.
        /// </summary>
        public string ToStringJSON()
        {
            string str = "{ ";
            str += ToStringJSONOnlyHeaders(null);
            str += "}";
            return str;
        }
    }
    
    public class DsUpdateResponseContent
    {
        public const string cverb = "verb";
        public const string cverbattr = "verbattr";
        public const string cstatus = "status";
        public const string cts = "ts";
        public const string cerror = "error";
        public const string cread = "read[0].";
    	public DateTime c_ts;

        public string verb;
        public string verbattr;
        public string status;
        public string ts;
        public string error;
        public string read;

        public DsUpdateResponseContent()
        {
        }
    }

    public class DSUpdateResponseFrame
    {
        public LightJsmn jsonp;
        public DsUpdateResponseContent Content = new DsUpdateResponseContent();

        public DSUpdateResponseFrame()
        {
            jsonp = new LightJsmn();
        }

        public DSUpdateResponseFrame(string fromJsonMessage)
        {
            jsonp = new LightJsmn();

            FromJSONMessage(fromJsonMessage);
        }

        public DsUpdateResponseContent GetContent()
        {
            return this.Content;
        }

        public void SetContent(DsUpdateResponseContent newContent)
        {
            this.Content = newContent;
        }
        /// <summary>
        /// Same array unwrapping as the user frame; here the whole adjusted message goes to the
        /// debug trace, not only its length.
        /// </summary>
        protected bool Parse(string jsonMsg)
        {   
            if( jsonMsg.IndexOf("[") == 0 )
            {
                int idx = jsonMsg.LastIndexOf("]");
                if (idx < 0) return false;
                jsonMsg = jsonMsg.Substring(1, idx - 1);

                Trace.Debug("DsMessages:DSUpdateResponseFrame.Parse( ) : adj.JSON = " + jsonMsg); 
            }
            
            LightJsmn.jsmnerr_t status = jsonp.Parse(jsonMsg);
            if (status != LightJsmn.jsmnerr_t.JSMN_SUCCESS)
                return false;

            return true;
        }

        protected void ExtractContent()
        {
            DsUpdateResponseContent frmContent = this.GetContent();

            frmContent.verb = jsonp.TryGetStringValue("verb");
            frmContent.verbattr = jsonp.TryGetStringValue("verbattr");

            frmContent.status = jsonp.TryGetStringValue("status");
            frmContent.ts = jsonp.TryGetStringValue("ts");
            frmContent.error = jsonp.TryGetStringValue("error");
            frmContent.read = jsonp.TryGetStringValue("read[0].");

            // A reply without status reads it as "", which is lowercased like any other.
            frmContent.status = frmContent.status.ToLower();
        }
        
        public bool FromJSONMessage(string jsonMsg)
        {
            bool parsed = Parse(jsonMsg);
            if (!parsed)
                return false;
            ExtractContent();
            return true;
        }
        
        public virtual void FromParsedJSON(LightJsmn parsedJson)
        {
		    this.jsonp = parsedJson;
		    ExtractContent();
        }
        
        public string ToStringJSONOnlyHeaders(string s)
        {
            string stmp = "";
            return stmp;
        }
        
        public string ToStringJSON()
        {
            string str = "{ ";
            str += ToStringJSONOnlyHeaders(null);
            str += "}";
            return str;
        }
    }

}
