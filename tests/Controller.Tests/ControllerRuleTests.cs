/*
 * Unit tests for the controller's building blocks. They cover LightJsmn path lookups and parse
 * error codes, and the field writers that build JSON fragments. They cover PelviLioMsgFrame
 * reading and writing one controller message, and FlexSettings taking command line over settings
 * file over the caller's default. They also cover IchInterface with NetcoService answering HTTP
 * requests with ich-src and ich-dst headers, and ExecuteExt when a command cannot start. Each test
 * builds its own objects; the HTTP test listens on a free loopback port and stops the listener in
 * finally so the port and its thread are released.
 */
using System;
using System.IO;
using System.Text;
using netco;
using Norvinia.Configuration;
using Norvinia.Diagnostics;
using Norvinia.Protocol;
using Tests.Common;
using Xunit;

namespace Controller.Tests
{
    /// <summary>
    /// The rules that the controller's jobs rest on.
    /// </summary>
    public class ControllerRuleTests
    {
        [Fact]
        public void LightJsmnFindsValuesInNestedObjectsAndArrays()
        {
            // One parser instance is used for two documents, to show at 35 that Parse drops the
            // tokens of the document before.
            var jsmn = new LightJsmn();
            Assert.Equal(LightJsmn.jsmnerr_t.JSMN_SUCCESS, jsmn.Parse("{ \"a\": { \"b\": [ { \"c\": \"x\" }, { \"c\": \"y\", \"d\": 12 } ] }, \"e\": true, \"f\": { \"g\": \"h\" } }"));
            // Paths join keys with dots and pick array elements by zero-based [n], so "a.b[1].c"
            // goes into the second object of array b.
            Assert.Equal("x", jsmn.GetValue("a.b[0].c"));
            Assert.Equal("y", jsmn.GetValue("a.b[1].c"));
            // The number token is converted to int; the second argument comes back only when the
            // path is missing, as at 32.
            Assert.Equal(12, jsmn.TryGetIntValue("a.b[1].d", 0));
            Assert.Equal("h", jsmn.GetValue("f.g"));
            // A bare true literal comes back as its text "true", not as a boolean.
            Assert.Equal("true", jsmn.GetValue("e"));
            Assert.True(jsmn.HasKey("f"));
            Assert.False(jsmn.HasKey("z"));
            // A missing key under an existing object gives an empty string rather than an
            // exception.
            Assert.Equal("", jsmn.TryGetStringValue("a.z"));
            Assert.Equal(7, jsmn.TryGetIntValue("z", 7));
            // the same instance parses the next document from its start
            Assert.Equal(LightJsmn.jsmnerr_t.JSMN_SUCCESS, jsmn.Parse("{ \"z\": 3 }"));
            // "z" was not in the first document, so getting 3 here instead of the default 7 shows
            // the new parse took effect.
            Assert.Equal(3, jsmn.TryGetIntValue("z", 7));
        }

        /// <summary>
        /// Input cut off early (open string, open array, trailing backslash) and an extra closing
        /// brace are JSMN_ERROR_PART. A bad escape, a mismatched bracket and an unquoted word are
        /// JSMN_ERROR_INVAL.
        /// </summary>
        [Theory]
        [InlineData("{ \"a\": \"x\\", LightJsmn.jsmnerr_t.JSMN_ERROR_PART)]
        [InlineData("{ \"a\": \"x", LightJsmn.jsmnerr_t.JSMN_ERROR_PART)]
        [InlineData("{ \"a\": [ 1, 2 ", LightJsmn.jsmnerr_t.JSMN_ERROR_PART)]
        [InlineData("{ \"a\": 1 }}", LightJsmn.jsmnerr_t.JSMN_ERROR_PART)]
        [InlineData("{ \"a\": \"\\x\" }", LightJsmn.jsmnerr_t.JSMN_ERROR_INVAL)]
        [InlineData("{ \"a\": [ 1 } ]", LightJsmn.jsmnerr_t.JSMN_ERROR_INVAL)]
        [InlineData("{ \"a\": yes }", LightJsmn.jsmnerr_t.JSMN_ERROR_INVAL)]
        public void LightJsmnReportsBrokenInput(string json, LightJsmn.jsmnerr_t expected)
        {
            // A fresh parser per case, so no earlier tokens affect the result.
            Assert.Equal(expected, new LightJsmn().Parse(json));
        }

        [Fact]
        public void LightJsmnFieldWritersQuoteTextAndKeepJsonRaw()
        {
            // Every writer appends to s through ref, so the expected string at 61 is the output of
            // the six calls joined in order.
            string s = "";
            // With false no separator is written before the field; each later call passes true and
            // is preceded by ", ".
            LightJsmn.AddTextField(false, ref s, "t", "v", null);
            // A value that is a JSON object goes in unquoted, while plain text such as "w" at 59
            // is quoted.
            LightJsmn.AddTextField(true, ref s, "j", "{ \"k\": 1 }", null);
            // A null value becomes the JSON literal null.
            LightJsmn.AddTextField(true, ref s, "n", null, null);
            // An empty value with the "0" option adds nothing at all, not even the separator, as
            // the expected string shows.
            LightJsmn.AddTextField(true, ref s, "skipped", "", "0");
            // The last argument adds a line break after the comma: "n" gives \n here and "rn"
            // gives \r\n at 60.
            LightJsmn.AddTextField(true, ref s, "nl", "w", "n");
            LightJsmn.AddIntField(true, ref s, "i", 42, "rn");
            Assert.Equal(" \"t\": \"v\",  \"j\": { \"k\": 1 },  \"n\": null, \n \"nl\": \"w\", \r\n \"i\": 42", s);
        }

        [Fact]
        public void PelviLioMsgFrameReadsAndWritesAMessage()
        {
            // The frame is built from UTF-8 bytes with a JSON content type; GetContent maps the
            // known keys onto ControllerMsgContent fields.
            var frame = new PelviLioMsgFrame(new VariantBody(Encoding.UTF8.GetBytes("{ \"trnid\": \"7\", \"verb\": \"backup.get\", \"verbattr\": \"a.zip\", \"opt1\": \"o\" }"), "application/json"));
            ControllerMsgContent content = frame.GetContent();
            Assert.Equal("7", content.trnid);
            Assert.Equal("backup.get", content.verb);
            Assert.Equal("a.zip", content.verbattr);
            Assert.Equal("o", content.opt1);
            // A key the message lacks reads as an empty string, not null.
            Assert.Equal("", content.status);

            content.status = "ok";
            content.c_ts = new DateTime(2026, 1, 2, 3, 4, 5, 6);
            // ToStringJson writes every field in a fixed order, even an empty error, and writes
            // c_ts as yyyy-MM-dd HH:mm:ss.fff, so 6 milliseconds show as ".006".
            string json = PelviLioMsgFrame.ToStringJson(content);
            Assert.Equal("{  \"trnid\": \"7\",  \"verb\": \"backup.get\",  \"verbattr\": \"a.zip\",  \"status\": \"ok\",  \"error\": \"\",  \"c_ts\": \"2026-01-02 03:04:05.006\",  \"opt1\": \"o\"}", json);
            // Cut-off JSON makes FromJsonMessage return false instead of throwing.
            Assert.False(new PelviLioMsgFrame().FromJsonMessage(new VariantBody(Encoding.UTF8.GetBytes("{ \"verb\": "), "application/json")));
        }

        [Fact]
        public void SettingsComeFromCommandLineThenFileThenDefault()
        {
            string file = Path.GetTempFileName();
            // Port and processname are set both here and on the command line, uploads only here,
            // so one file shows each level of precedence.
            File.WriteAllText(file, "{ \"port\": 9001, \"uploads\": \"up\", \"processname\": \"fromfile\" }");
            try
            {
                // The file comes in through --settings, so the default path "missing.json" is not
                // read. --flag is followed directly by another switch, so it gets no value.
                var settings = new FlexSettings(new[] { "--settings", file, "--processname", "fromline", "--flag", "--port", "9002" }, "missing.json");
                Assert.Equal("9002", settings.GetSetting("port", "1"));
                Assert.Equal("fromline", settings.GetSetting("processname", "d"));
                Assert.Equal("up", settings.GetSetting("uploads", "d"));
                // A switch without a value reads as "", not as the default.
                Assert.Equal("", settings.GetSetting("flag", "d"));
                Assert.Equal("d", settings.GetSetting("absent", "d"));
                // With no arguments and a default file that does not exist, every lookup falls
                // back to the caller's default.
                Assert.Equal("d", new FlexSettings(new string[0], "missing.json").GetSetting("port", "d"));
            }
            finally
            {
                // Deleted in finally so a failed assertion leaves no temp file behind.
                File.Delete(file);
            }
        }

        [Fact]
        public void RequestsMapToHandlersAndCarryCustomHeaders()
        {
            // true turns the ich-src/ich-dst headers on; the second half of the test passes false
            // and finds them missing.
            int port = Http.FreePort();
            var ichIf = new IchInterface(port, true);
            // The service object is not stored; its constructor hooks it into ichIf, or the
            // requests below would go unanswered.
            new NetcoService(ichIf, new FlexSettings(new string[0], "missing.json"));
            ichIf.Start();
            try
            {
                // Without this wait, the first request could reach the port before the listener is
                // ready.
                Http.WaitUntilServing(port);
                string url = "http://127.0.0.1:" + port + "/";
                // With no processname setting, the service names itself controller_0.
                var r = Http.PostJson(url + "msg", "{ \"verb\": \"status\" }", ichSrc: "tester");
                Assert.Contains("\"processname\": \"controller_0\"", r.Body);
                // The reply's ich-src is this process, and its ich-dst is the sender the request
                // named in its own ich-src.
                Assert.Equal("controller_0", r.Headers["ich-src"]);
                Assert.Equal("tester", r.Headers["ich-dst"]);
                // POSTed text that is not JSON is left unanswered by the service: an empty 200
                r = Http.Send("POST", url + "msg", "text/plain", Encoding.ASCII.GetBytes("not json"));
                Assert.Equal(200, r.Status);
                Assert.Equal("", r.Body);
                // a GET of /status is a special function, not the status verb
                Assert.Contains("ERROR: external SFUNC 'status' not found.", Http.Get(url + "status?x=1").Body);
                // a handler that throws answers 500 with a JSON error
                ichIf.SetIncomingNetcoReqHandler((req, body) => { throw new InvalidOperationException("boom"); });
                // Once the handler throws, any request, here a GET of the root, gets 500.
                r = Http.Get(url);
                Assert.Equal(500, r.Status);
                Assert.Equal("{ \"status\": \"error\",  \"message\": \"request failed at controller_0\",  \"error\": \"boom\" }", r.Body);
            }
            finally
            {
                // Stop runs even on failure so the listener does not keep the port.
                ichIf.Stop();
            }

            port = Http.FreePort();
            ichIf = new IchInterface(port, false);
            new NetcoService(ichIf, new FlexSettings(new string[0], "missing.json"));
            ichIf.Start();
            try
            {
                Http.WaitUntilServing(port);
                var r = Http.Get("http://127.0.0.1:" + port + "/");
                // With custom headers off, a GET of the root still answers with the ECHO text.
                Assert.Contains("ECHO", r.Body);
                // A header that was not sent reads as null from the collection.
                Assert.Null(r.Headers["ich-src"]);
                Assert.Null(r.Headers["ich-dst"]);
            }
            finally
            {
                ichIf.Stop();
            }
        }

        [Fact]
        public void ACommandThatCannotStartIsATraceErrorAndNoOutput()
        {
            // A random name under the root, so no such program exists.
            string command = "/nonexistent-" + Guid.NewGuid().ToString("N");
            // A command that fails to start gives empty output rather than an exception.
            Assert.Equal("", new ExecuteExt().ExecuteCommandWithOutput(command, "", ""));
            // The asynchronous run does not throw either; its failure shows only in the trace
            // buffer checked next.
            new ExecuteExt().RunWithParams(command, "", "", isSynchronous: false);
            Assert.Contains("ERROR ExecuteExt.Execute( ) - starting '" + command + "' failed", Trace.GetMemoryBufferTrace(Trace.MemoryBufferSize));
            // \r is removed so the check holds with either line ending.
            Assert.Equal("hi\n", new ExecuteExt().ExecuteCommandWithOutput("echo", "hi", "").Replace("\r", ""));
        }
    }
}
