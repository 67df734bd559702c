/*
 * Holds the values of a response in public fields, most sitting next to a constant dotted path in
 * the syntax LightJsmn's MakeSearchPath splits, where read[0].username names the username key of
 * the first object in the read array and read[0].grp_id.ui_name reaches one object deeper.
 */
using System;

namespace netco
{
    public class DsUserResponseContent
    {
        /// <summary>
        /// Starts at DateTime.MinValue, the value new DateTime() gives.
        /// </summary>
        public DateTime c_ts = new DateTime();

        public string verb;
        public const string cverb = "verb";

        public string verbattr;
        public const string cverbattr = "verbattr";

        public string status;
        public const string cstatus = "status";

        public string ts;
        public const string cts = "ts";

        public string error;
        public const string cerror = "error";

        public string read;
        /// <summary>
        /// Ends with a dot, so split on '.' it gives read[0] and a last segment with an empty name.
        /// </summary>
        public const string cread = "read[0].";

        public int user_id;
        public const string c_u_id = "read[0]._id";

        public string user_username;
        public const string c_u_username = "read[0].username";

        public string user_password;
        public const string c_u_password = "read[0].password";

        public string user_firstname;
        public const string c_u_firstname = "read[0].firstname";

        public string user_lastname;
        public const string c_u_lastname = "read[0].lastname";

        public int user_tmo_session_s;
        public const string c_u_tmo_session = "read[0].tmo_session_s";

        public string user_url_landing;
        public const string c_u_url_landing = "read[0].url_landing";

        public string user_url_last;
        public const string c_u_url_last = "read[0].url_last";

        public string user_group;
        public const string c_ugrp = "read[0].grp_id";

        public string user_group_id;
        public const string c_ugrp_id = "read[0].grp_id._id";

        public const string c_ugrp_uiname = "read[0].grp_id.ui_name";

        public const string c_ugrp_is_admin = "read[0].grp_id.is_admin";

        public string user;
    }
}
