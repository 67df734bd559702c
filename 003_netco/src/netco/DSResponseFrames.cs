/*
 * Turns JSON replies into typed content objects, with one frame class for user replies and one for
 * update replies. FromJSONMessage runs Parse, which strips one outer pair of square brackets and
 * hands the text to a LightJsmn parser. ExtractContent then copies named keys into the object that
 * GetContent returns, so calling SetContent before parsing decides where the fields land.
 * FromParsedJSON skips the text step and extracts from a parser the caller supplies. The user
 * frame can also write its user fields back out as object text.
 */
using System;
using Norvinia.Protocol;
using Norvinia.Diagnostics;

namespace netco
{
    // ==============================================================================================
    public class DSUserResponseFrame
    {
        /// <summary>
        /// Holds the parse state that ExtractContent reads keys from; FromParsedJSON replaces it.
        /// </summary>
        public LightJsmn jsonp;
        public DsUserResponseContent Content = new DsUserResponseContent();

        public DSUserResponseFrame()
        {
            jsonp = new LightJsmn();
        }

        /// <summary>
        /// The result of FromJSONMessage is dropped, so a failed parse leaves Content as it was
        /// first built.
        /// </summary>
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
        /// jsonMsg must not be null, since IndexOf is called on it. Bracket stripping runs only
        /// when '[' is at position 0, so leading whitespace skips it. For example, [{"a":1}] has
        /// length 9 with ']' at 8, so Substring(1, 7) keeps {"a":1}. Any text after the last ']' is
        /// dropped.
        /// </summary>
        protected bool Parse(string jsonMsg)
        {   
            if( jsonMsg.IndexOf("[") == 0 )
            {
                int idx = jsonMsg.LastIndexOf("]");
                // A message that starts with '[' but has no ']' is cut off, so it does not parse.
                if (idx < 0) return false;
                jsonMsg = jsonMsg.Substring(1, idx - 1);

                // Only the length of the adjusted text is logged here.
                Trace.Debug("DsMessages:DSUserResponseFrame.Parse( ) : adj.JSON length = " + jsonMsg.Length); 
            }
            
            // Content is left untouched when the status is anything other than JSMN_SUCCESS.
            LightJsmn.jsmnerr_t status = jsonp.Parse(jsonMsg);
            if (status != LightJsmn.jsmnerr_t.JSMN_SUCCESS)
                return false;

            return true;
        }

        /// <summary>
        /// Overwrites every listed field of the existing content object from the current jsonp, so
        /// it must follow a successful parse or FromParsedJSON.
        /// </summary>
        protected void ExtractContent()
        {
            DsUserResponseContent frmContent = this.GetContent();

            frmContent.verb = jsonp.TryGetStringValue(DsUserResponseContent.cverb);
            frmContent.verbattr = jsonp.TryGetStringValue(DsUserResponseContent.cverbattr);

            frmContent.status = jsonp.TryGetStringValue(DsUserResponseContent.cstatus);
            frmContent.ts = jsonp.TryGetStringValue(DsUserResponseContent.cts);
            frmContent.error = jsonp.TryGetStringValue(DsUserResponseContent.cerror);
            frmContent.read = jsonp.TryGetStringValue(DsUserResponseContent.cread);
            
            // The id and the session timeout fall back to the values 0 and 600 passed to
            // TryGetIntValue.
            frmContent.user_id = jsonp.TryGetIntValue(DsUserResponseContent.c_u_id, 0);
            frmContent.user_username = jsonp.TryGetStringValue(DsUserResponseContent.c_u_username);
            frmContent.user_password = jsonp.TryGetStringValue(DsUserResponseContent.c_u_password);
            frmContent.user_firstname = jsonp.TryGetStringValue(DsUserResponseContent.c_u_firstname);
            frmContent.user_lastname = jsonp.TryGetStringValue(DsUserResponseContent.c_u_lastname);

            frmContent.user_tmo_session_s = jsonp.TryGetIntValue(DsUserResponseContent.c_u_tmo_session, 600);
            frmContent.user_url_landing = jsonp.TryGetStringValue(DsUserResponseContent.c_u_url_landing);
            frmContent.user_url_last = jsonp.TryGetStringValue(DsUserResponseContent.c_u_url_last);

            // The group fields are read here, but ToStringUserInfo does not write them.
            frmContent.user_group = jsonp.TryGetStringValue(DsUserResponseContent.c_ugrp);
            frmContent.user_group_id = jsonp.TryGetStringValue(DsUserResponseContent.c_ugrp_id);

            // Lowercased so callers can compare status without case; a missing status reads as "".
            frmContent.status = frmContent.status.ToLower();
        }
        
        /// <summary>
        /// Content changes only when parsing succeeds; on false it keeps its previous values.
        /// </summary>
        public bool FromJSONMessage(string jsonMsg)
        {
            bool parsed = Parse(jsonMsg);
            if (!parsed)
                return false;
            ExtractContent();
            return true;
        }
        
        /// <summary>
        /// Extracts from a parse the caller already ran, so neither Parse nor its bracket stripping
        /// applies to it.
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

            // Each output name is the matching lookup key with every occurrence of
            // DsUserResponseContent.cread removed.
            LightJsmn.AddIntField(false, ref stmp, DsUserResponseContent.c_u_id.Replace(DsUserResponseContent.cread, ""), Content.user_id, s);
            LightJsmn.AddTextField(true, ref stmp, DsUserResponseContent.c_u_username.Replace(DsUserResponseContent.cread, ""), Content.user_username, s);
            LightJsmn.AddTextField(true, ref stmp, DsUserResponseContent.c_u_firstname.Replace(DsUserResponseContent.cread, ""), Content.user_firstname, s);
            LightJsmn.AddTextField(true, ref stmp, DsUserResponseContent.c_u_lastname.Replace(DsUserResponseContent.cread, ""), Content.user_lastname, s);
            LightJsmn.AddIntField(true, ref stmp, DsUserResponseContent.c_u_tmo_session.Replace(DsUserResponseContent.cread, ""), Content.user_tmo_session_s, s);
            LightJsmn.AddTextField(true, ref stmp, DsUserResponseContent.c_u_url_landing.Replace(DsUserResponseContent.cread, ""), Content.user_url_landing, s);
            LightJsmn.AddTextField(true, ref stmp, DsUserResponseContent.c_u_url_last.Replace(DsUserResponseContent.cread, ""), Content.user_url_last, s);

            stmp += " } ";
            return stmp;
        }

        public string ToStringJSONOnlyHeaders(string s)
        {
            return "";
        }
        
        public string ToStringJSON()
        {
            string str = "{ ";
            str += ToStringJSONOnlyHeaders(null);
            str += "}";
            return str;
        }
    }
    
    /// <summary>
    /// The string constants are the lookup keys that DSUpdateResponseFrame.ExtractContent reads.
    /// The fields that match them are filled only by that method.
    /// </summary>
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

    /// <summary>
    /// Uses the same parse-then-extract steps as DSUserResponseFrame but fills only the common
    /// reply fields.
    /// </summary>
    public class DSUpdateResponseFrame
    {
        public LightJsmn jsonp;
        public DsUpdateResponseContent Content = new DsUpdateResponseContent();

        public DSUpdateResponseFrame()
        {
            jsonp = new LightJsmn();
        }

        /// <summary>
        /// The parse result is dropped here, so if parsing fails every string field in Content
        /// stays null, as none has an initializer.
        /// </summary>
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
        /// Strips brackets the same way as the user frame. Unlike the user frame, the debug trace
        /// below logs the whole adjusted text, not just its length.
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

        /// <summary>
        /// Writes into whatever object GetContent returns, so a SetContent call made before parsing
        /// picks the target.
        /// </summary>
        protected void ExtractContent()
        {
            DsUpdateResponseContent frmContent = this.GetContent();

            frmContent.verb = jsonp.TryGetStringValue(DsUpdateResponseContent.cverb);
            frmContent.verbattr = jsonp.TryGetStringValue(DsUpdateResponseContent.cverbattr);

            frmContent.status = jsonp.TryGetStringValue(DsUpdateResponseContent.cstatus);
            frmContent.ts = jsonp.TryGetStringValue(DsUpdateResponseContent.cts);
            frmContent.error = jsonp.TryGetStringValue(DsUpdateResponseContent.cerror);
            frmContent.read = jsonp.TryGetStringValue(DsUpdateResponseContent.cread);

            // A reply without status reads it as "", which is lowercased like any other.
            frmContent.status = frmContent.status.ToLower();
        }
        
        /// <summary>
        /// On a false result, jsonp may hold a failed parse while Content keeps the values it had
        /// before.
        /// </summary>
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
            return "";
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
