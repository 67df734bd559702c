/*
 * Drives the shared fixture's controller over real HTTP, mostly by posting verb messages to msg,
 * and checks the answer text or the files the jobs leave in the fixture's folders. Since every
 * test in the class uses the same controller and folders, checks are relative to counts taken
 * beforehand or use GUID file names. Jobs that answer before they finish are awaited with
 * Http.WaitFor, while the .sync variants are checked as soon as they answer.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using Tests.Common;
using Xunit;

namespace Controller.Tests
{
    /// <summary>
    /// One test a controller job, each through a running controller and real HTTP requests.
    /// </summary>
    public class ControllerJobTests : IClassFixture<ControllerFixture>
    {
        private readonly ControllerFixture _c;

        public ControllerJobTests(ControllerFixture fixture)
        {
            _c = fixture;
        }

        private Http.Response Verb(string verb, string verbattr = "")
        {
            // Verb and verbattr are pasted into the JSON unescaped, so they must hold no quotes or
            // backslashes; trnid is always t1.
            return Http.PostJson(_c.Url + "msg", "{ \"trnid\": \"t1\", \"verb\": \"" + verb + "\", \"verbattr\": \"" + verbattr + "\" }");
        }

        private string Dir(string name)
        {
            return Path.Combine(_c.Root, name);
        }

        [Fact]
        public void HelpPrintsLogoAndOptions()
        {
            int rc;
            // Help captures what Run prints for --help and restores Console.Out afterwards.
            string help = CoreRunner.Help(out rc);
            Assert.Equal(0, rc);
            Assert.Contains("NETCO Controller", help);
            Assert.Contains("CONTROLLER", help);
            Assert.Contains("--settings <file>", help);
            Assert.Contains("--port <n>", help);
        }

        [Fact]
        public void StatusAnswersProcessNameAndVersion()
        {
            // Both verbs are expected to give the same status answer.
            foreach (string verb in new[] { "status", "statusquery" })
            {
                string body = Verb(verb).Body;
                Assert.StartsWith("{ \"status\": \"ok\"", body);
                Assert.Contains("\"processname\": \"controller_t\"", body);
                Assert.Contains("\"version\": \"1.0.0.0\"", body);
            }
        }

        [Fact]
        public void ShutdownEndsRun()
        {
            Thread thread;
            // A separate Core is started here, because shutting down the shared one would break
            // the other tests.
            string url = CoreRunner.Start(out thread);
            Assert.Contains("shutdown", Http.PostJson(url, "{\"verb\":\"shutdown\"}").Body);
            // Join returns true only if Run ends within 30 seconds of the shutdown.
            Assert.True(thread.Join(30000));
        }

        [Fact]
        public void TraceSendsTheMemoryTraceAsFile()
        {
            var r = Verb("trace");
            Assert.Equal(200, r.Status);
            Assert.Contains("attachment", r.Headers["Content-Disposition"]);
            // The trace comes back as a file attachment, and its text opens with a DEBUG header
            // line.
            Assert.Contains("DEBUG *** TRACE from '' ***", r.Body);
        }

        [Fact]
        public void UnknownVerbAnswersError()
        {
            // An exact match, so the double spaces between fields are part of the expected answer.
            Assert.Equal("{ \"status\": \"error\",  \"message\": \"request processed at controller_t\",  \"error\": \"ICH: unknown verb 'nosuch'\" }", Verb("nosuch").Body);
        }

        [Fact]
        public void BackupTakeZipsTheDataFolderAndCanBeRepeated()
        {
            File.WriteAllText(Path.Combine(Dir("data"), "take.txt"), "taken");
            // Earlier tests may already have left zips in the shared folder, so the count is taken
            // first; each take must add exactly one.
            int before = Directory.GetFiles(Dir("backups"), "*.zip").Length;
            Assert.Contains("\"status\": \"ok\"", Verb("backup.take").Body);
            // backup.take answers before its zip exists, hence the wait.
            Http.WaitFor(() => Directory.GetFiles(Dir("backups"), "*.zip").Length == before + 1);
            Assert.Contains("\"status\": \"ok\"", Verb("backup.take").Body);
            Http.WaitFor(() => Directory.GetFiles(Dir("backups"), "*.zip").Length == before + 2);
        }

        [Fact]
        public void BackupTakeSyncHasTheBackupReadyWhenItAnswers()
        {
            int before = Directory.GetFiles(Dir("backups"), "*.zip").Length;
            Assert.Contains("\"status\": \"ok\"", Verb("backup.take.sync").Body);
            // No wait: the sync variant must have written its zip by the time it answers.
            Assert.Equal(before + 1, Directory.GetFiles(Dir("backups"), "*.zip").Length);
        }

        [Fact]
        public void BackupGetListsTheZipFiles()
        {
            // The file holds plain text, not a zip archive, yet it is expected in the list.
            File.WriteAllText(Path.Combine(Dir("backups"), "listed.zip"), "x");
            var r = Verb("backup.get");
            Assert.StartsWith("[", r.Body);
            Assert.Contains("{\"filename\":\"listed.zip\",\"created\":\"", r.Body);
        }

        private string MakeZip(string folder, string name, string entry, string content)
        {
            // The writer is disposed before the archive, so the entry is flushed before the zip is
            // closed.
            using (var zip = ZipFile.Open(Path.Combine(Dir(folder), name), ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry(entry).Open()))
            {
                w.Write(content);
            }
            return name;
        }

        [Fact]
        public void BackupRestoreSyncHasTheDataBackWhenItAnswers()
        {
            // A GUID name keeps this zip apart from those of other tests in the shared backups
            // folder.
            string name = MakeZip("backups", Guid.NewGuid().ToString("N") + ".zip", "restored.txt", "sync");
            Assert.Contains("Backup restore success.", Verb("backup.restore.sync", name).Body);
            Assert.Equal("sync", File.ReadAllText(Path.Combine(Dir("data"), "restored.txt")));
        }

        [Fact]
        public void BackupRestoreAnswersAtOnceAndRestores()
        {
            string name = MakeZip("backups", Guid.NewGuid().ToString("N") + ".zip", "restored.txt", "async");
            Assert.Contains("Backup restore started.", Verb("backup.restore", name).Body);
            // Content is checked too, because the sync restore test may already have left
            // restored.txt holding "sync".
            Http.WaitFor(() => File.Exists(Path.Combine(Dir("data"), "restored.txt")) && File.ReadAllText(Path.Combine(Dir("data"), "restored.txt")) == "async");
        }

        [Fact]
        public void UpdateCheckListsThePackages()
        {
            MakeZip("updates", "check.zip", "check.txt", "new version");
            Assert.Contains("{ \"file\": \"check.zip\", \"size\": ", Verb("update.check").Body);
        }

        [Fact]
        public void UpdateValidateTellsAGoodPackageFromABadOne()
        {
            MakeZip("updates", "good.zip", "good.txt", "new version");
            // bad.zip is plain text under a .zip name.
            File.WriteAllText(Path.Combine(Dir("updates"), "bad.zip"), "not a zip");
            Assert.StartsWith("{ \"status\": \"ok\"", Verb("update.validate", "good.zip").Body);
            Assert.StartsWith("{ \"status\": \"error\"", Verb("update.validate", "bad.zip").Body);
        }

        [Fact]
        public void UpdateDoUnpacksThePackage()
        {
            MakeZip("updates", "do.zip", "do.txt", "new version");
            // An exact match, with spaces around the colons unlike the other answers.
            Assert.Equal("{ \"status\" : \"ok\", \"error\" : \"\"}", Verb("update.do", "do.zip").Body);
            Http.WaitFor(() => File.Exists(Path.Combine(Dir("install"), "do.txt")));
        }

        [Fact]
        public void PostedFileLandsInUploads()
        {
            // The dfile query names the upload, and bytes 0 and 255 show the binary body arrives
            // unchanged.
            var r = Http.Send("POST", _c.Url + "msg?dfile=up.bin", "application/octet-stream", new byte[] { 0, 1, 2, 255 });
            Assert.Contains("file upload  processed at controller_t", r.Body);
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes(Path.Combine(Dir("uploads"), "up.bin")));
            // a file that can't be written is an error, not a success
            Assert.Contains("\"status\": \"error\"", Http.Send("POST", _c.Url + "msg?dfile=nodir/up.bin", "application/octet-stream", new byte[] { 0 }).Body);
        }

        [Fact]
        public void AcceptedSfuncRunsItsCommandAndAnotherIsRefused()
        {
            // A GET whose path is the sfunc name runs it; the answer may come before the touch
            // completes, hence the wait.
            Assert.Contains("this is touchit command response from controller_t", Http.Get(_c.Url + "touchit").Body);
            Http.WaitFor(() => File.Exists(Dir("touched")));
            Assert.Contains("ERROR: external SFUNC 'other' not found.", Http.Get(_c.Url + "other").Body);
        }

        [Fact]
        public void DownloadServesFromDownloadsOnly()
        {
            // Downloads are looked up in a downloads folder under the current directory, not under
            // the fixture root.
            string downloads = Path.Combine(Environment.CurrentDirectory, "downloads");
            Directory.CreateDirectory(downloads);
            string name = Guid.NewGuid().ToString("N") + ".txt";
            File.WriteAllText(Path.Combine(downloads, name), "download me");
            try
            {
                var r = Http.Get(_c.Url + "?dfile=" + name);
                Assert.Equal("download me", r.Body);
                Assert.Equal("text/plain", r.Headers["Content-Type"]);
                // A name that climbs out with ../ gets a "file not found" answer.
                Assert.Contains("file not found", Http.Get(_c.Url + "?dfile=../" + name).Body);
                Assert.Equal(404, Http.Get(_c.Url + "?dfile=missing-" + name).Status);
            }
            finally
            {
                // The file is deleted even when an assertion fails.
                File.Delete(Path.Combine(downloads, name));
            }
        }

        [Fact]
        public void GetRootAnswersEcho()
        {
            // A plain GET on the root gets the echo answer with the process name and version.
            Assert.Contains("this is ECHO response from controller_t v1.0.0.0 @ ", Http.Get(_c.Url).Body);
        }
    }
}
