/*
 * xUnit class fixture shared by the HubJobTests. It writes a temporary users-and-groups JSON file
 * and starts the DS script from stubs/ds with python3 on a free loopback port, serving that file.
 * Then it starts a hub through CoreRunner whose sec_db_address points at that port, and keeps the
 * hub's URL. The DS must be serving before the hub starts, and Dispose undoes the steps in
 * reverse.
 */
using System;
using System.Diagnostics;
using System.IO;
using Tests.Common;

namespace Ich.Tests
{
    /// <summary>
    /// The DS stand-in of stubs/ds on a loopback port, serving this test's users, and a hub that
    /// signs in against it, started as its Main starts it.
    /// </summary>
    public class HubFixture : IDisposable
    {
        public string UsersFile = Path.GetTempFileName();
        public int DsPort = Http.FreePort();
        public string Url;
        private Process _ds;

        public HubFixture()
        {
            // All three users are in group 4. One has a one-second session timeout for the expiry
            // test. Another has the password that the password-change test alters, which is why
            // each fixture writes its own file.
            File.WriteAllText(UsersFile, "{ \"groups\": [ { \"_id\": 4, \"ui_name\": \"Guards\", \"is_admin\": false } ], \"users\": [\n" +
                "{ \"_id\": 7, \"username\": \"ann\", \"password\": \"pw1\", \"firstname\": \"Ann\", \"lastname\": \"A\", \"tmo_session_s\": 600, \"url_landing\": \"/l\", \"url_last\": \"\", \"grp_id\": 4 },\n" +
                "{ \"_id\": 8, \"username\": \"bob\", \"password\": \"pw2\", \"firstname\": \"Bob\", \"lastname\": \"B\", \"tmo_session_s\": 1, \"url_landing\": \"/l\", \"url_last\": \"\", \"grp_id\": 4 },\n" +
                "{ \"_id\": 9, \"username\": \"cid\", \"password\": \"old\", \"firstname\": \"Cid\", \"lastname\": \"C\", \"tmo_session_s\": 600, \"url_landing\": \"/l\", \"url_last\": \"\", \"grp_id\": 4 } ] }");
            // Started directly rather than through a shell, so _ds is the python process itself
            // and Kill in Dispose ends it.
            _ds = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Http.RepoFolder("stubs"), "ds", "ds.py") + "\" --port " + DsPort + " --users \"" + UsersFile + "\"") { UseShellExecute = false });
            Http.WaitUntilServing(DsPort);
            Url = CoreRunner.Start("--sec_db_address", "http://127.0.0.1:" + DsPort + "/");
        }

        public void Dispose()
        {
            // Errors are swallowed so the DS is still killed and the file still deleted when the
            // hub is already down.
            try { Http.PostJson(Url, "{\"verb\":\"shutdown\"}"); } catch (Exception) { }
            _ds.Kill();
            File.Delete(UsersFile);
        }
    }
}
