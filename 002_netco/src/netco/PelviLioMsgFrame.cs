/*
 * Maps controller JSON messages to and from a ControllerMsgContent: FromJsonMessage parses a body
 * with LightJsmn and copies the named string fields into the held content, and the static
 * ToStringJson methods write a content object back out using the same field-name constants, adding
 * the c_ts timestamp. Parsing and writing are independent, so a content object can be serialized
 * without parsing first.
 */
using Norvinia.Protocol;

namespace netco
{
    /// <summary>
    /// JSON Message parsing frame
    /// </summary>
    public class PelviLioMsgFrame
    {
        /// <summary>
        /// Field names shared by parsing and serialization, so both sides use the same keys.
        /// </summary>
        public const string ctrnid = "trnid";
        public const string cverb = "verb";
        public const string cverbattr = "verbattr";
        public const string cstatus = "status";
        public const string cerror = "error";
        public const string copt1 = "opt1";
        public const string cc_ts = "c_ts";

        protected ControllerMsgContent Content = new ControllerMsgContent();

        public PelviLioMsgFrame()
        {
        }

        public PelviLioMsgFrame(VariantBody fromJsonMessage)
        {
            FromJsonMessage(fromJsonMessage);
        }

        public ControllerMsgContent GetContent()
        {
            // Returns the held instance itself, so changes made through it alter this frame's
            // content.
            return Content;
        }

        public bool FromJsonMessage(VariantBody jsonMsg)
        {
            var jsmn = new LightJsmn();
            // A null body parses as an empty object; on a parse failure the method returns false
            // and leaves Content as it was.
            var res = jsmn.Parse(jsonMsg == null ? "{}" : jsonMsg.GetText());
            if (res != LightJsmn.jsmnerr_t.JSMN_SUCCESS) return false;

            Content.trnid = jsmn.TryGetStringValue(ctrnid);
            Content.verb = jsmn.TryGetStringValue(cverb);
            Content.verbattr = jsmn.TryGetStringValue(cverbattr);
            Content.status = jsmn.TryGetStringValue(cstatus);
            Content.error = jsmn.TryGetStringValue(cerror);
            // c_ts is written by ToStringJsonOnlyHeaders but is not read here.
            Content.opt1 = jsmn.TryGetStringValue(copt1);

            return true;
        }

        public static string ToStringJsonOnlyHeaders(ControllerMsgContent content, string s)
        {
            string str = "";
            // Only the first field passes isNotFirstItem false; the fields always follow this
            // fixed order, with c_ts formatted as "yyyy-MM-dd HH:mm:ss.fff".
            LightJsmn.AddTextField(isNotFirstItem: false, ref str, ctrnid, content.trnid, s);
            LightJsmn.AddTextField(isNotFirstItem: true, ref str, cverb, content.verb, s);
            LightJsmn.AddTextField(isNotFirstItem: true, ref str, cverbattr, content.verbattr, s);
            LightJsmn.AddTextField(isNotFirstItem: true, ref str, cstatus, content.status, s);
            LightJsmn.AddTextField(isNotFirstItem: true, ref str, cerror, content.error, s);
            LightJsmn.AddTextField(isNotFirstItem: true, ref str, cc_ts, content.c_ts.ToString("yyyy-MM-dd HH:mm:ss.fff"), s);
            LightJsmn.AddTextField(isNotFirstItem: true, ref str, copt1, content.opt1, s);
            return str;
        }
        public static string ToStringJson(ControllerMsgContent content)
        {
            string str = "{ ";
            // Wraps the fields in braces, passing null as the format argument.
            str += ToStringJsonOnlyHeaders(content, null);
            str += "}";
            return str;
        }
        public static string ToStringJson(ControllerMsgContent content, string sformat)
        {
            string str = "{ ";
            str += ToStringJsonOnlyHeaders(content, sformat);
            str += "}";
            return str;
        }
    }
}
