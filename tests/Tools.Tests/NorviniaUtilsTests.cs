/*
 * Runs NorviniaUtils.exe under Mono in a new temporary folder. The tool must write
 * mongodb/mongodb.conf with exactly four lines and create the Data/log and Data/db folders. A
 * second run must replace a longer stale conf with the same four lines; the folder is deleted
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tools.Tests
{
    public class NorviniaUtilsTests
    {
        // Runs the tool the way its user does: under Mono, from the folder where the conf belongs.
        private static void RunIn(string folder)
        {
            // The tool is looked for next to the test assembly.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorviniaUtils.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { WorkingDirectory = folder, UseShellExecute = false };
            // MONO_IOMAP=all lets Mono map Windows-style paths the tool builds onto Unix files.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
            {
                // A 60-second limit, so a hung tool fails the test instead of blocking it.
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void WritesConfAndFoldersAndRewritesConfOnSecondRun()
        {
            string folder = Path.Combine(Path.GetTempPath(), "nutils-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                RunIn(folder);
                string conf = Path.Combine(folder, "mongodb", "mongodb.conf");
                string[] lines = File.ReadAllLines(conf);
                Assert.Equal(new[]
                {
                    "logpath=" + folder + "/mongodb\\Data\\log\\mongod.log",
                    "dbpath=" + folder + "/mongodb\\Data\\db",
                    "bind_ip =127.0.0.1",
                    "port=27027"
                }, lines);
                // The folders must exist as nested directories under mongodb.
                Assert.True(Directory.Exists(Path.Combine(folder, "mongodb", "Data", "log")));
                Assert.True(Directory.Exists(Path.Combine(folder, "mongodb", "Data", "db")));

                // Six stale lines, more than four, so the check at 477 fails unless the rewrite
                // drops the old content instead of overwriting it in place.
                File.WriteAllText(conf, "stale\nstale\nstale\nstale\nstale\nstale\n");
                RunIn(folder);
                Assert.Equal(lines, File.ReadAllLines(conf));
            }
            finally
            {
                // Recursive, to remove the folders the tool created.
                Directory.Delete(folder, true);
            }
        }
    }
}
