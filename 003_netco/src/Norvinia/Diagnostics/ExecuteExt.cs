using System;
using System.IO;
using System.Text;

namespace Norvinia.Diagnostics
{
    /// <summary>
    /// Runs external commands. Paths pass through OSExpert, a relative command is looked for in
    /// the working folder first, output lines go to Trace, and a command that can't start is a
    /// Trace error, never an exception.
    /// </summary>
    public class ExecuteExt
    {
        public delegate void ProcessOutputHandler(string line);

        /// <summary>
        /// Runs command in workDir and waits for its end.
        /// </summary>
        public void ExecuteLongRunningCommand(string workDir, string command, string arguments)
        {
            Execute(command, arguments, workDir, true, null);
        }

        /// <summary>
        /// Runs command in workDir, waits for its end and returns its standard output; "" when it
        /// can't run.
        /// </summary>
        public string ExecuteCommandWithOutput(string command, string arguments, string workDir)
        {
            StringBuilder output = new StringBuilder();
            Execute(command, arguments, workDir, true, output);
            return output.ToString();
        }

        public void RunWithParams(string command, string arguments, string workDir = "", bool isSynchronous = true)
        {
            Execute(command, arguments, workDir, isSynchronous, null);
        }

        private void Execute(string command, string arguments, string workDir, bool isSynchronous, StringBuilder output)
        {
            command = OSExpert.AutoReplacePathCharsToRunningOS(command ?? "");
            workDir = OSExpert.AutoReplacePathCharsToRunningOS(workDir ?? "");
            if (workDir.Length > 0 && File.Exists(Path.Combine(workDir, command))) command = Path.GetFullPath(Path.Combine(workDir, command));
            else if (File.Exists(command)) command = Path.GetFullPath(command);

            var process = new System.Diagnostics.Process();
            process.StartInfo.FileName = command;
            process.StartInfo.Arguments = arguments ?? "";
            process.StartInfo.WorkingDirectory = workDir;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data == null) return;
                Trace.Msg("ExecuteExt: " + e.Data);
                if (output != null) lock (output) output.AppendLine(e.Data);
            };
            process.ErrorDataReceived += (sender, e) =>
            {
                if (e.Data != null) Trace.Warning("ExecuteExt: " + e.Data);
            };

            Trace.Debug("ExecuteExt.Execute( ) '" + command + "' args '" + arguments + "' workdir '" + workDir + "'");
            try
            {
                process.Start();
            }
            catch (Exception e)
            {
                Trace.Error("ExecuteExt.Execute( ) - starting '" + command + "' failed: " + e.Message);
                return;
            }
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (!isSynchronous) return;

            process.WaitForExit();
            Trace.Debug("ExecuteExt.Execute( ) '" + command + "' ended with exit code " + process.ExitCode);
        }
    }
}
