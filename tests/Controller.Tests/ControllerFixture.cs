/*
 * Builds a fresh temp root with data, backups, updates, install and uploads folders, points four
 * NETCO_* environment variables at four of them, writes a controller settings file and starts a
 * Core with it, keeping its URL. Through IClassFixture, xUnit shares one instance across all tests
 * of a class. Dispose asks the controller to shut down and removes the root.
 */
using System;
using System.IO;
using Tests.Common;

namespace Controller.Tests
{
    /// <summary>
    /// A controller started as its Main starts it, with settings of its own in a temp folder, the
    /// backup stand-ins of stubs/backup and the updater stand-in that its build copies.
    /// </summary>
    public class ControllerFixture : IDisposable
    {
        public string Root = Path.Combine(Path.GetTempPath(), "controller-" + Guid.NewGuid().ToString("N"));
        public string Url;

        public ControllerFixture()
        {
            foreach (string dir in new[] { "data", "backups", "updates", "install", "uploads" }) Directory.CreateDirectory(Path.Combine(Root, dir));
            // These variables are process-wide and set before the start, and the settings name the
            // backup and restore folders as %NETCO_BACKUPS% and %NETCO_DATA%.
            Environment.SetEnvironmentVariable("NETCO_DATA", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("NETCO_BACKUPS", Path.Combine(Root, "backups"));
            Environment.SetEnvironmentVariable("NETCO_UPDATES", Path.Combine(Root, "updates"));
            Environment.SetEnvironmentVariable("NETCO_INSTALL", Path.Combine(Root, "install"));
            string settings = Path.Combine(Root, "controller_0.json");
            // accept_sfuncs admits touchit alone, and its command touches Root/touched, the file
            // the sfunc test waits for.
            File.WriteAllText(settings, "{ \"processname\": \"controller_t\", \"uploads\": \"" + Path.Combine(Root, "uploads") + "\",\n" +
                "  \"backupbin_path\": \"" + Http.RepoFolder("stubs") + "/backup\", \"backup_cmd_file\": \"take.sh\", \"restore_cmd_file\": \"restore.sh\",\n" +
                "  \"backup_folder\": \"%NETCO_BACKUPS%\", \"restore_folder\": \"%NETCO_DATA%\",\n" +
                "  \"update_check_cmd_file\": \"update_check.sh\", \"update_validate_cmd_file\": \"update_validate.sh\", \"update_do_cmd_file\": \"update_do.sh\",\n" +
                "  \"accept_sfuncs\": \"touchit\", \"sfunc-touchit_cmd\": \"touch\", \"sfunc-touchit_params\": \"" + Path.Combine(Root, "touched") + "\" }");
            Url = CoreRunner.Start("--settings", settings);
        }

        public void Dispose()
        {
            // A failed shutdown request is ignored so the folder is still deleted.
            try { Http.PostJson(Url, "{\"verb\":\"shutdown\"}"); } catch (Exception) { }
            Directory.Delete(Root, true);
        }
    }
}
