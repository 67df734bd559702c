/*
 * End-to-end tests of the hub's jobs: auth.login, auth.session, auth.password, status, unknown
 * verbs and the custom-header switch. Each sends JSON posts to a running hub and reads the answers
 * through CybeBexAuthFrame. Most use the shared fixture hub, so changes persist across tests. The
 * password change is made on a user no other test signs in as. Tests that need other options start
 * their own hub with CoreRunner.Start and end it with the shutdown verb.
 */
using System;
using System.Threading;
using Tests.Common;
using Xunit;

namespace Ich.Tests
{
    /// <summary>
    /// One test a hub job, each through a running hub and a DS stand-in on loopback.
    /// </summary>
    public class HubJobTests : IClassFixture<HubFixture>
    {
        private readonly HubFixture _h;

        public HubJobTests(HubFixture fixture)
        {
            _h = fixture;
        }

        private static string Login(string url, string username, string password)
        {
            // Values are pasted into the JSON unescaped, so a caller must pass a quote or
            // backslash already escaped, as at 302; trnid 9 lets the tests check that it is echoed
            // back.
            return Http.PostJson(url, "{ \"trnid\": \"9\", \"verb\": \"auth.login\", \"username\": \"" + username + "\", \"password\": \"" + password + "\", \"originip\": \"10.1.1.1\", \"servicename\": \"panel\" }").Body;
        }

        private static string SessionId(string answer)
        {
            return new netco.CybeBexAuthFrame(answer).Content.securesessionid;
        }

        [Fact]
        public void HelpShowsTheHubOptionsAfterTheSharedOnes()
        {
            int rc;
            // Help returns the help text and gives the exit code through rc.
            string help = CoreRunner.Help(out rc);
            Assert.Equal(0, rc);
            Assert.Contains("NETCO System Intercom Hub (ICH)", help);
            // A position above 0 means the option was found; the later checks require the hub's
            // own options after the shared ones.
            Assert.True(help.IndexOf("--traceport <n>") > 0);
            Assert.True(help.IndexOf("--sec_db_processname <procname>") > help.IndexOf("--traceport <n>"));
            Assert.True(help.IndexOf("--customheaderenable true*|false") > help.IndexOf("--sec_db_address <url>"));
        }

        [Fact]
        public void LoginWithTheRightPasswordAnswersSessionUserAndGroup()
        {
            var answer = new netco.CybeBexAuthFrame(Login(_h.Url, "ann", "pw1")).Content;
            Assert.Equal("9", answer.trnid);
            Assert.Equal("auth.login", answer.verb);
            Assert.Equal("ok", answer.status);
            Assert.Equal("ok", answer.authstatus);
            // The session id must parse as a GUID.
            Assert.True(Guid.TryParse(answer.securesessionid, out Guid id));
            // The user info leaves out the password and group id; the group comes back as its own
            // object.
            Assert.Equal("{ \"_id\": 7,  \"username\": \"ann\",  \"firstname\": \"Ann\",  \"lastname\": \"A\",  \"tmo_session_s\": 600,  \"url_landing\": \"/l\",  \"url_last\": \"\" }", answer.userinfo_json);
            Assert.Equal("{\"_id\": 4, \"ui_name\": \"Guards\", \"is_admin\": false}", answer.groupinfo_json);
        }

        [Fact]
        public void LoginFailsForAWrongPasswordAnUnknownUserAndAnEmptyField()
        {
            // Four pairs: a wrong password, an unknown user, an empty username and an empty
            // password.
            foreach (string[] up in new[] { new[] { "ann", "wrong" }, new[] { "nobody", "pw1" }, new[] { "", "pw1" }, new[] { "ann", "" } })
            {
                var answer = new netco.CybeBexAuthFrame(Login(_h.Url, up[0], up[1])).Content;
                // status stays ok because the request itself was handled; only authstatus reports
                // the refusal.
                Assert.Equal("ok", answer.status);
                Assert.Equal("failed", answer.authstatus);
                Assert.NotEqual("", answer.error);
                Assert.False(Guid.TryParse(answer.securesessionid, out Guid id));
            }
        }

        [Fact]
        public void LoginWithTheDsDownAnswersAnErrorAndTheHubKeepsRunning()
        {
            // A fresh free port has nothing listening, so every DS call from this hub fails.
            string url = CoreRunner.Start("--sec_db_address", "http://127.0.0.1:" + Http.FreePort() + "/");
            var answer = new netco.CybeBexAuthFrame(Login(url, "ann", "pw1")).Content;
            // An unreachable DS gives status error, unlike the ok with authstatus failed for a
            // wrong password.
            Assert.Equal("error", answer.status);
            Assert.Equal("failed", answer.authstatus);
            // The hub still answers status after the failed DS call.
            Assert.Contains("\"status\": \"ok\"", Http.PostJson(url, "{\"verb\":\"status\"}").Body);
            Http.PostJson(url, "{\"verb\":\"shutdown\"}");
        }

        [Fact]
        public void SessionIsOkWhileLiveAndExpiredAfterItsTimeout()
        {
            // This user's session times out after one second.
            string session = "{ \"verb\": \"auth.session\", \"securesessionid\": \"" + SessionId(Login(_h.Url, "bob", "pw2")) + "\" }";
            var answer = new netco.CybeBexAuthFrame(Http.PostJson(_h.Url, session).Body).Content;
            Assert.Equal("ok", answer.authstatus);
            Assert.Equal("bob", answer.username);
            Assert.Contains("\"username\": \"bob\"", answer.userinfo_json);
            Assert.Contains("\"ui_name\": \"Guards\"", answer.groupinfo_json);
            // 2100 ms is more than twice the one-second timeout.
            Thread.Sleep(2100);
            Assert.Equal("expired", new netco.CybeBexAuthFrame(Http.PostJson(_h.Url, session).Body).Content.authstatus);
            // An id the hub never issued also reads as expired, not as a separate failure.
            Assert.Equal("expired", new netco.CybeBexAuthFrame(Http.PostJson(_h.Url, "{ \"verb\": \"auth.session\", \"securesessionid\": \"unknown\" }").Body).Content.authstatus);
        }

        [Fact]
        public void PasswordChangeLetsOnlyTheNewPasswordSignIn()
        {
            // the new password holds a brace, a quote and a backslash, written as JSON escapes
            string change = "{ \"verb\": \"auth.password\", \"username\": \"cid\", \"password\": \"old\", \"newpassword\": \"n{e\\\"w\\\\\" }";
            Assert.Equal("ok", new netco.CybeBexAuthFrame(Http.PostJson(_h.Url, change).Body).Content.authstatus);
            // Once changed, the old password no longer signs in.
            Assert.Equal("failed", new netco.CybeBexAuthFrame(Login(_h.Url, "cid", "old")).Content.authstatus);
            Assert.Equal("ok", new netco.CybeBexAuthFrame(Login(_h.Url, "cid", "n{e\\\"w\\\\")).Content.authstatus);
            // Sending the same change again fails, because its old password no longer matches.
            Assert.Equal("failed", new netco.CybeBexAuthFrame(Http.PostJson(_h.Url, change).Body).Content.authstatus);
        }

        [Fact]
        public void AnotherSecDbProcessNameIsRefusedByTheDs()
        {
            // The DS checks ich-dst against its own name, so naming another process must be
            // refused.
            string url = CoreRunner.Start("--sec_db_address", "http://127.0.0.1:" + _h.DsPort + "/", "--sec_db_processname", "ds_9");
            var answer = new netco.CybeBexAuthFrame(Login(url, "ann", "pw1")).Content;
            Assert.Equal("failed", answer.authstatus);
            // The DS names itself ds_0.
            Assert.Contains("ich-dst 'ds_9' is not this process 'ds_0'", answer.error);
            Http.PostJson(url, "{\"verb\":\"shutdown\"}");
        }

        [Fact]
        public void CustomHeadersOffDropsTheIchHeaders()
        {
            // The fixture hub runs with custom headers on, so the reply names the sender as
            // ich-dst.
            Assert.Equal("tester", Http.PostJson(_h.Url, "{\"verb\":\"status\"}", ichSrc: "tester").Headers["ich-dst"]);
            string url = CoreRunner.Start("--sec_db_address", "http://127.0.0.1:" + _h.DsPort + "/", "--customheaderenable", "false");
            var r = Http.PostJson(url, "{ \"verb\": \"auth.login\", \"username\": \"ann\", \"password\": \"pw1\" }", ichSrc: "tester");
            Assert.Equal("ok", new netco.CybeBexAuthFrame(r.Body).Content.authstatus);
            // With the switch set to false the sign-in still works, but the reply carries neither
            // header.
            Assert.Null(r.Headers["ich-src"]);
            Assert.Null(r.Headers["ich-dst"]);
            Http.PostJson(url, "{\"verb\":\"shutdown\"}");
        }

        [Fact]
        public void StatusUnknownVerbGetAndShutdownAnswerAsInTheController()
        {
            Thread thread;
            // thread is the one running the hub; the Join at 337 shows shutdown ends it.
            string url = CoreRunner.Start(out thread);
            // The hub names itself ich_0 with service name ich.
            Assert.Contains("\"processname\": \"ich_0\",  \"servicename\": \"ich\"", Http.PostJson(url, "{\"verb\":\"statusquery\"}").Body);
            Assert.Contains("\"error\": \"ICH: unknown verb 'what'\"", Http.PostJson(url, "{\"verb\":\"what\"}").Body);
            Assert.Contains("this is ECHO response from ich_0", Http.Get(url).Body);
            Assert.Contains("shutdown of ich_0", Http.PostJson(url, "{\"verb\":\"shutdown\"}").Body);
            // Join with a 30-second limit, so a hub that never stops fails the test instead of
            // hanging it.
            Assert.True(thread.Join(30000));
        }
    }
}
