/*
 * Runs the controller service that answers requests arriving through an IchInterface: JSON bodies
 * are dispatched by their verb to backup, restore, update, status, shutdown and trace handlers,
 * and other requests go to a path that runs allowed configurable commands, serves files from a
 * downloads folder or answers an echo. Most handlers read program names and folders from
 * FlexSettings, turn the request's verbattr into extra arguments with shell metacharacters
 * removed, and start external programs through ExecuteExt. Each handler sends its own response;
 * some reply before launching the program so the caller does not wait, others wait and reply
 * afterwards. The two backup-taking handlers share a static in-progress flag so only one of them
 * runs at a time across all instances.
 */
using System;
using System.ServiceProcess;
using System.IO;
using System.Text;
using Norvinia.Diagnostics;
using Norvinia.Configuration;
using Norvinia.Protocol;

namespace netco
{
    /// <summary>
    /// A struct, so each handler gets its own copy: values assigned to responseString or sfunc
    /// inside a handler do not reach the caller, and SendResponse's ref to ichReq updates only that
    /// copy.
    /// </summary>
    public struct IchReqHandlerArgs
    {
      public IchRequest ichReq;
      public VariantBody body;
      public string pageName;
      public string optUrlParams;
      public string responseString;
      /// <summary>
      /// Lower-cased special function name, filled by HandleUnmappedMsgCgi and read by
      /// HandleExecConfigurableCmd.
      /// </summary>
      public string sfunc;
    }


    public class NetcoService : NetcoServiceBase
    {
        /// <summary>
        /// Static, so one flag is shared by every NetcoService in the process; it is set only
        /// inside TryStartExecute under executeLock.
        /// </summary>
        private static bool isExecuteInProgress = false; // as long as execute is going on, do not allow new ones
        private static readonly object executeLock = new object();

        public ExecuteExt.ProcessOutputHandler OnProcessOutput;

        /// <summary>
        /// Base initialisation runs first so that these two names replace whatever the base sets.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            _servicename = "controller";
            _processName = "controller_0";
        }

        public NetcoService() { Init(); }

        public NetcoService(IchInterface ichif, FlexSettings settings) : base(ichif, settings)
        {
        }

        /// <summary>
        /// The processname setting overrides the default, and it is passed to the interface before
        /// the request handler is registered.
        /// </summary>
        public override void Configure(IchInterface ichif)
        {
            // Initialize service here
            _ichIf = ichif;
            _processName = _settings.GetSetting("processname", _processName);
            _ichIf.SetHostProcessName(_processName);
            _ichIf.SetIncomingNetcoReqHandler(new IchInterface.HandleIncomingCybeBexReq(HandleIncomingNetcoReq));
        }

        /// <summary>
        /// Expands only the first %NAME% in the path; text after the second percent sign up to the
        /// next backslash is dropped. Example: "%ROOT%\bin" becomes Path.Combine(value of ROOT,
        /// "bin"), while "%ROOT%" alone becomes that value. A path with fewer than two percent
        /// signs is returned unchanged. An unset variable gives null, which Path.Combine rejects
        /// with an exception and which is returned as is when no backslash follows.
        /// </summary>
        private string GetEnvPath(string path)
        {
            int first_pos = path.IndexOf('%');
            int second_pos = path.IndexOf('%', first_pos + 1);
            if (first_pos > -1 && second_pos > -1 && second_pos > first_pos)
            {
                var envvar_name = path.Substring(first_pos + 1, second_pos - first_pos - 1);
                var envvar_value = Environment.GetEnvironmentVariable(envvar_name);
                int remain_pos = path.IndexOf('\\', second_pos); // lets see if theres backslash after var
                if (remain_pos > -1)
                {
                    path = Path.Combine(envvar_value, path.Substring(remain_pos + 1));
                }
                else
                {
                    path = envvar_value;
                }
            }
            return path;
        }

        // tells whether path resolves to a location below folder
        private static bool IsPathInsideFolder(string folder, string path)
        {
            try
            {
                string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any failure to resolve either path, such as invalid characters, is treated as
                // outside, so callers refuse the request.
                return false;
            }
        }

        // removes characters that a command shell would interpret from request supplied arguments
        private static string RemoveShellMetaChars(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var sb = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                // Drops & | < > ^ % backtick ; $ and CR/LF one character at a time; quotes and
                // spaces stay. Example: "a;b&c" becomes "abc".
                if ("&|<>^%`;$\r\n".IndexOf(ch) < 0) sb.Append(ch);
            }
            return sb.ToString();
        }

        protected override void HandleIncomingJSONReq(IchReqHandlerArgs args)
        {
            LightJsmn.jsmnerr_t err;
            LightJsmn jsmn = new LightJsmn();
            // A missing body parses as an empty object; binary bodies are read only when marked
            // UTF-8, and other binary bodies are marked invalid without parsing.
            if (args.body == null) err = jsmn.Parse("{}");
            else if(!args.body.IsBinary) err = jsmn.Parse(args.body.GetASCIIText()); 
            else if(args.body.IsBinary && args.body.IsUTF8) err = jsmn.Parse(args.body.GetUTF8Text()); 
            else err = LightJsmn.jsmnerr_t.JSMN_ERROR_INVAL;
            string dfile = args.ichReq.DFile;            
            
            Trace.Debug("NetcoSvc.HdleIncoJsonRq( )  DFile=" + dfile + " IsFile=" + args.ichReq.IsFile().ToString() + " Length=" + (args.body == null ? 0 : args.body.GetLength()).ToString());
            // File uploads are handled before the parse result is checked, so an upload body need
            // not be valid JSON.
            if (args.ichReq.IsFile() && !String.IsNullOrEmpty(dfile))
            {
                HandleFileUpload(args);
                return;
            }
            // On a parse failure only an error is logged and the method returns without sending
            // any response.
            if (err != LightJsmn.jsmnerr_t.JSMN_SUCCESS) { Trace.Error("NetcoSvc.HdleIncoJsonRq( ) - parsing JSON string failed"); return; }
            PelviLioMsgFrame nconF = new PelviLioMsgFrame();
            // The body is parsed a second time here, this time into the message fields; the verb
            // is lower-cased, so verbs match regardless of case.
            nconF.FromJsonMessage(args.body);
            string verb = nconF.GetContent().verb.ToLower();
            Trace.Debug("NetcoSrv.HdleIncoJsonReq( ) - verb=" + verb);
            switch (verb)
            {
                case "backup.take.sync":
                    HandleMsgTakeBackupSync(args);
                    break;
                        
                case "backup.take":
                    HandleMsgTakeBackup(args);
                    break;

                case "backup.get":
                    HandleMsgGetBackups(args);
                    break;

                case "backup.restore.sync":
                    HandleMsgRestoreBackupSync(args);
                    break;

                case "backup.restore":
                    // The asynchronous restore shares the sync handler and differs only in
                    // isSynchronous.
                    HandleMsgRestoreBackupSync(args, isSynchronous: false);
                    break;

                case "update.check":
                    HandleMsgCheckUpdate(args);
                    break;

                case "update.validate":
                    HandleMsgValidateUpdate(args);
                    break;

                case "update.do":
                    HandleMsgDoUpdate(args);
                    break;

                case "statusquery":
                case "status":
                    HandleJSONStatusQuery(args);
                    break;

                case "shutdown":
                    HandleMsgCgiShutdown(args);
                    break;

                case "trace":
                    HandleMsgCgiTrace(args);
                    break;


                default:
                    // An unknown verb is answered with a false status inside a transport status of
                    // OK.
                    args.responseString = _ichIf.MakeJsonStatus(false, "request processed at " + _processName, "ICH: unknown verb '" + verb + "'");
                    _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, "");
                    break;
            }
        }

        /// <summary>
        /// Writes the request body below the configured uploads folder and answers with a JSON
        /// status. With an empty uploads setting nothing is written, and the success response at
        /// the end is still sent.
        /// </summary>
        protected void HandleFileUpload(IchReqHandlerArgs args)
        {
            string dfile = args.ichReq.DFile;
            string fileUploadTargetFolder = _settings.GetSetting("uploads", "");
            if (fileUploadTargetFolder.Length > 0)
            {
                //extra safety against ../
                dfile = dfile.Replace("..", "");
                // Collapses one level of doubled separators per occurrence; for example "a////b"
                // becomes "a//b".
                dfile = dfile.Replace("//", "/");
                dfile = dfile.Replace("\\\\", "\\");

                // "." means the current directory, so no prefix is added and the later containment
                // check is made against ".".
                if (fileUploadTargetFolder == ".") { fileUploadTargetFolder = ""; }
                // A leading separator is stripped so the name stays relative. Example with "/" as
                // separator: uploads "up" and dfile "/a/b.txt" give "up/a/b.txt".
                if (dfile.IndexOf(OSExpert.GetPathSeparatorChar()) == 0) dfile = dfile.Substring(1);
                if (fileUploadTargetFolder.Length > 0) dfile = fileUploadTargetFolder + OSExpert.GetPathSeparatorChar() + dfile;
                // Final check on the fully resolved path; anything resolving outside the folder is
                // refused with a false status and nothing is written.
                if (!IsPathInsideFolder(fileUploadTargetFolder.Length > 0 ? fileUploadTargetFolder : ".", dfile))
                {
                    Trace.Error("ERROR: upload to '" + dfile + "' outside of uploads folder refused");
                    args.responseString = _ichIf.MakeJsonStatus(false, "file upload  processed at " + _processName, "upload outside of uploads folder refused");
                    _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, "");
                    return;
                }
                
                Trace.Debug("NetcoSvc.HdleIncoJsonRq( ): Saving file to '" + dfile + "'");
                try
                {
                    // Overwrites an existing file of the same name; write failures are reported
                    // back with the exception message.
                    File.WriteAllBytes(dfile, args.body.GetBin());
                }
                catch (Exception e)
                {
                    Trace.Error("ERROR: Writing file upload to " + dfile + " failed: " + e.Message);
                    args.responseString = _ichIf.MakeJsonStatus(false, "file upload  processed at " + _processName, e.Message);
                    _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, "");
                    return;
                }
            }
            Trace.Msg("NetcoSvc.HdleIncoJsonRq( ) File  from '" + args.ichReq.src + "' to '" + args.ichReq.dst + "'");
            args.responseString = _ichIf.MakeJsonStatus(true, "file upload  processed at " + _processName, "");
            _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, "");
        }

        /// <summary>
        /// Lists *.zip files directly in the backup folder as a JSON array of objects with filename
        /// and local creation time. Example: a.zip and b.zip give
        /// [{"filename":"a.zip","created":"…"},{"filename":"b.zip","created":"…"}]; an empty folder
        /// gives [].
        /// </summary>
        private void HandleMsgGetBackups(IchReqHandlerArgs args)
        {
            string backup_folder_setting = GetEnvPath(_settings.GetSetting("backup_folder", ""));
            String[] files;
            String json = "";

            try
            {
                files = Directory.GetFiles(backup_folder_setting, "*.zip", SearchOption.TopDirectoryOnly);
                foreach (string file in files)
                {
                    // Every entry gets a trailing comma; the last one is removed by TrimEnd below.
                    json +=  String.Format("{{\"filename\":\"{0}\",\"created\":\"{1}\"}}{2}", 
                        Path.GetFileName(file),
                        File.GetCreationTime(file).ToString(),
                        ",");
                }
                json = json.TrimEnd(new char[] { ',' });
                json = "[" + json + "]";
            }
            catch (Exception ex)
            {
                Trace.Error("HandleMsgGetBackup ERROR: " + ex.Message);
                // On failure the reply is a status object rather than an array, still sent through
                // SendResponseJsonOk.
                json = _ichIf.MakeJsonStatus(false, "request processed at " + _processName, ex.Message);
            }

            args.responseString = json;
            _ichIf.SendResponseJsonOk(ref args.ichReq, args.responseString);
        }

        private void HandleMsgCgiTrace(IchReqHandlerArgs args)
        {
            Trace.Debug("*** TRACE from '" + args.ichReq.src + "' ***");

            // send trace results
            args.responseString = Trace.GetMemoryBufferTrace(8000);
            // The trace text goes back as a file response, not as a JSON status.
            _ichIf.SendResponseAsFile(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, "", "");
        }

        // isSynchronous false answers at once and runs the restore without waiting for it
        private void HandleMsgRestoreBackupSync(IchReqHandlerArgs args, bool isSynchronous = true)
        {
            string exepath = GetEnvPath(_settings.GetSetting("backupbin_path", ""));
            string backup_folder_setting = GetEnvPath(_settings.GetSetting("backup_folder", ""));
            string restorePath = GetEnvPath(_settings.GetSetting("restore_folder", ""));
            // The restore program is restore_cmd_file inside backupbin_path; its arguments are the
            // restore folder, the backup folder and the cleaned verbattr, separated by spaces.
            string command = Path.Combine(exepath, _settings.GetSetting("restore_cmd_file", ""));
            string options = "";

            PelviLioMsgFrame nconF = new PelviLioMsgFrame();
            nconF.FromJsonMessage(args.body);
            options = RemoveShellMetaChars(nconF.GetContent().verbattr);

            // The success text is prepared before the program runs and is sent after
            // ExecuteLongRunningCommand returns on the synchronous path.
            args.responseString = _ichIf.MakeJsonStatus(true, "Backup restore success.");

            ExecuteExt exec = new ExecuteExt();
            // Asynchronous path: the caller gets "started" first, then the program is launched
            // without waiting for it.
            if (!isSynchronous)
            {
                args.responseString = _ichIf.MakeJsonStatus(true, "Backup restore started.");
                _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, "");
                exec.RunWithParams(command, restorePath + " " + backup_folder_setting + " " + options, exepath, isSynchronous: false);
                return;
            }
            exec.ExecuteLongRunningCommand(exepath, command, restorePath + " " + backup_folder_setting + " " + options);
            _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, "");
        }

        /// <summary>
        /// Runs update_check_cmd_file from the updater client folder below the application base
        /// directory, with verbattr (metacharacters removed) as its options, and returns the
        /// program's own output as the JSON response body.
        /// </summary>
        private void HandleMsgCheckUpdate(IchReqHandlerArgs args)
        {
            const string UPDATE_CLIENT_DIRECTORY = "app-lib\\updater\\client\\";
            var cwd = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UPDATE_CLIENT_DIRECTORY);
            string command = _settings.GetSetting("update_check_cmd_file", "");            
            PelviLioMsgFrame nconF = new PelviLioMsgFrame();
            string options = "";            
            nconF.FromJsonMessage(args.body);
            options = RemoveShellMetaChars(nconF.GetContent().verbattr);

            ExecuteExt exec = new ExecuteExt();
            var output = exec.ExecuteCommandWithOutput(command, options, cwd);
            // Empty output is replaced by an error object so the caller always receives a JSON
            // body.
            if (string.IsNullOrEmpty(output)) output = "{ \"status\" : \"error\", \"error\" : \"Check update failed. Maybe try again?\"}"; // handling of no output

            args.responseString = _ichIf.MakeJsonStatus(true, output);

            Trace.Info("HandleMsgCheckUpdate::update_check_cmd_file: " + command);
            Trace.Info("HandleMsgCheckUpdate::BaseDirectory: " + AppDomain.CurrentDomain.BaseDirectory);
            Trace.Info("HandleMsgCheckUpdate::cwd: " + cwd);

            _ichIf.SendResponseJsonOk(ref args.ichReq, output);             
        }

        /// <summary>
        /// Same flow as HandleMsgCheckUpdate, with update_validate_cmd_file and its own message for
        /// empty output.
        /// </summary>
        private void HandleMsgValidateUpdate(IchReqHandlerArgs args)
        {
            const string UPDATE_CLIENT_DIRECTORY = "app-lib\\updater\\client\\";
            var cwd = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UPDATE_CLIENT_DIRECTORY);
            string command = _settings.GetSetting("update_validate_cmd_file", "");
            PelviLioMsgFrame nconF = new PelviLioMsgFrame();
            string options = "";
            nconF.FromJsonMessage(args.body);
            options = RemoveShellMetaChars(nconF.GetContent().verbattr);

            ExecuteExt exec = new ExecuteExt();
            var output = exec.ExecuteCommandWithOutput(command, options, cwd);
            if (string.IsNullOrEmpty(output)) output = "{ \"status\" : \"error\", \"error\" : \"File is corrupted. Maybe try again?\"}"; // handling of no output

            args.responseString = _ichIf.MakeJsonStatus(true, output);

            Trace.Info("HandleMsgValidateUpdate::update_validate_cmd_file: " + command);
            Trace.Info("HandleMsgValidateUpdate::BaseDirectory: " + AppDomain.CurrentDomain.BaseDirectory);
            Trace.Info("HandleMsgValidateUpdate::cwd: " + cwd);

            _ichIf.SendResponseJsonOk(ref args.ichReq, output);
        }

        /// <summary>
        /// Replies with a fixed ok object before starting update_do_cmd_file from the updater
        /// client folder, so the response does not wait for the update program.
        /// </summary>
        private void HandleMsgDoUpdate(IchReqHandlerArgs args)
        {
            const string UPDATE_CLIENT_DIRECTORY = "app-lib\\updater\\client\\";
            var cwd = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UPDATE_CLIENT_DIRECTORY);
            string command = _settings.GetSetting("update_do_cmd_file", "");
            PelviLioMsgFrame nconF = new PelviLioMsgFrame();
            string options = "";
            nconF.FromJsonMessage(args.body);
            options = RemoveShellMetaChars(nconF.GetContent().verbattr);

            Trace.Debug("HandleMsgDoUpdate::update_do_cmd_file: " + command);
            Trace.Debug("HandleMsgDoUpdate::BaseDirectory: " + AppDomain.CurrentDomain.BaseDirectory);
            Trace.Debug("HandleMsgDoUpdate::cwd: " + cwd);

            string output = "{ \"status\" : \"ok\", \"error\" : \"\"}";
            if (string.IsNullOrEmpty(output)) output = "{ \"status\" : \"error\", \"error\" : \"File is corrupted. Maybe try again?\"}"; // handling of no output

            args.responseString = _ichIf.MakeJsonStatus(true, output);
            _ichIf.SendResponse(ref args.ichReq, output, IchInterface.RespStatus.OK, "application/json");

            ExecuteExt exec = new ExecuteExt();
            output = exec.ExecuteCommandWithOutput(command, options, cwd);
        }

        // sets isExecuteInProgress; false, with the refusal answered, while a backup is still running
        private bool TryStartExecute(IchReqHandlerArgs args)
        {
            lock (executeLock)
            {
                if (isExecuteInProgress)
                {
                    Trace.Warning("HandleMsgTakeBackup: Error: previous backup process still running.");
                    _ichIf.SendResponse(ref args.ichReq, _ichIf.MakeJsonStatus(false, "request processed at " + _processName, "previous backup process still running"), IchInterface.RespStatus.OK, "");
                    return false;
                }
                isExecuteInProgress = true;
                return true;
            }
        }

        /// <summary>
        /// Takes a backup and replies only after ExecuteLongRunningCommand returns, with
        /// backup_folder as the program's only argument.
        /// </summary>
        private void HandleMsgTakeBackupSync(IchReqHandlerArgs args)
        {
            if (!TryStartExecute(args)) return;
            try
            {
                var wanted_func = args.sfunc;
                args.responseString = _ichIf.MakeJsonStatus(true, "this is " + wanted_func + " command response from " + _processName + " @ " + DateTime.Now.ToString() + " Uptime:" + DateTime.Now.Subtract(this.DtStarted).TotalHours.ToString("F3") + " h");

                #region Take the backup and wait for it
                string command = _settings.GetSetting("backup_cmd_file", "");
                string exepath = GetEnvPath(_settings.GetSetting("backupbin_path", ""));
                string backup_folder_setting = GetEnvPath(_settings.GetSetting("backup_folder", ""));
                ExecuteExt exec = new ExecuteExt();
                exec.ExecuteLongRunningCommand(exepath, command, backup_folder_setting);
                #endregion

                _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, "");
            }
            finally
            {
                // Cleared in finally so an exception does not leave later backup requests refused.
                isExecuteInProgress = false;
            }
        }

        /// <summary>
        /// Replies first, then starts backup_cmd_file from backupbin_path without arguments and
        /// without waiting; the flag is cleared as soon as the launch call returns.
        /// </summary>
        private void HandleMsgTakeBackup(IchReqHandlerArgs args)
        {
            if (!TryStartExecute(args)) return;
            try
            {
                var wanted_func = args.sfunc;
                args.responseString = _ichIf.MakeJsonStatus(true, "this is " + wanted_func + " command response from " + _processName + " @ " + DateTime.Now.ToString() + " Uptime:" + DateTime.Now.Subtract(this.DtStarted).TotalHours.ToString("F3") + " h");
                _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, "");

                ExecuteExt exec = new ExecuteExt();
                string command = Path.Combine(GetEnvPath(_settings.GetSetting("backupbin_path", "")), _settings.GetSetting("backup_cmd_file", ""));
                exec.RunWithParams(command, "", GetEnvPath(_settings.GetSetting("backupbin_path", "")), isSynchronous: false);
            }
            finally
            {
                isExecuteInProgress = false;
            }
        }
        // execute configurable command whenever something is requested (no backup, but like status / ping / tests )
        private void HandleExecConfigurableCmd(IchReqHandlerArgs args)
        {
            var wanted_func = args.sfunc;
            var specific_cmd = _settings.GetSetting("sfunc-" + wanted_func + "_cmd", "");
            var specific_params = _settings.GetSetting("sfunc-" + wanted_func + "_params", "");
            var specific_workdir = _settings.GetSetting("sfunc-" + wanted_func + "_workdir", "");
            string ftsub = (" Command: not defined");
            if (!String.IsNullOrEmpty(specific_cmd)) ftsub = (" Command: DEFINED");
            args.responseString = _ichIf.MakeJsonStatus(true, "this is " + wanted_func + " command response from " + _processName + " @ " + DateTime.Now.ToString() + ftsub + " Uptime:" + DateTime.Now.Subtract(this.DtStarted).TotalHours.ToString("F3") + " h");
            _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, "");

            if (!String.IsNullOrEmpty(specific_cmd))
            {
                Trace.Msg("SFUNC Executing: " + specific_cmd + " params: " + specific_params + " workdir: " + specific_workdir);
                Trace.Msg("Current process working dir: " + Environment.CurrentDirectory);
                ExecuteExt exec = new ExecuteExt();
                // Without a workdir setting the command is started by name with its params and no
                // working directory, and the method ends here.
                if (String.IsNullOrEmpty(specific_workdir)) { exec.RunWithParams(specific_cmd, specific_params); return; }

                var resolved_path = Environment.CurrentDirectory;
                var res_t = OSExpert.AutoReplacePathCharsToRunningOS(specific_workdir);
                // Each leading "../" removes the last component of the current directory; anything
                // left is appended. Example with "/" as separator: current "/opt/app/bin" and
                // workdir "../tools" give "/opt/app/tools". Only leading parent steps are handled.
                for (var s =".." + OSExpert.GetPathSeparator(); res_t.StartsWith(s); res_t=res_t.Substring(s.Length) )
                {
                    var last_sep = resolved_path.LastIndexOf(OSExpert.GetPathSeparator());
                    if(last_sep>= 0)
                    {
                        resolved_path = resolved_path.Substring(0, last_sep);
                    }
                }
                if(res_t.Length>0) resolved_path = resolved_path + OSExpert.GetPathSeparator() + res_t;

                Trace.Msg("Resolved workingDir: " + resolved_path);
                // The command is run from inside the resolved folder, with that folder as its
                // working directory, without waiting.
                exec.RunWithParams(resolved_path + OSExpert.GetPathSeparator() + specific_cmd, specific_params, resolved_path, isSynchronous:false);
            }            
        }

        // this is function called from framework by default when probability is very high that it's files or internal functions

        protected override void HandleUnmappedMsgCgi(IchReqHandlerArgs args)
        {            
            // Decides among three cases in order: a special function other than "msg", a file
            // download request, and otherwise an echo reply.
            args.sfunc = args.ichReq.GetSpecialFunc().ToLower();
            string dfile;

            Trace.Debug("NetcoSrvc.HandleUnmappedMsgCgi pageFile=" + args.pageName + " SFUNC='" + args.sfunc + "' :: urlParams=" + args.optUrlParams);
            if (args.sfunc != "msg" && args.sfunc.Length > 0)
            {
                Trace.Msg("SFUNC='" + args.sfunc +"' checking..");
                // The accept_sfuncs setting is lower-cased and split on commas, semicolons and
                // spaces; only an exact match of the lower-cased name runs a command.
                if (Array.IndexOf(_settings.GetSetting("accept_sfuncs", "").ToLower().Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries), args.sfunc) >= 0)
                {
                    Trace.Msg("SFUNC='" + args.sfunc + "' accepted. Trying to execute");
                    HandleExecConfigurableCmd(args);                    
                }
                else
                {                    
                    // PAY ATTENTION TO THIS IN EVERY CONTROLLER
                    Trace.Error("ERROR: UNSUPPORTED SFUNC " + args.sfunc + " requested - Not executing command ***");
                    Trace.Error("Supported funcs are " + _settings.GetSetting("accept_sfuncs", "").ToLower());
                    // The refusal text carries a true status, so callers must read the message to
                    // see that nothing ran.
                    args.responseString = _ichIf.MakeJsonStatus(true, "ERROR: external SFUNC '" + args.sfunc + "' not found. " + "Response from " + _processName + " v" + _assemblyVersion + " @ " + DateTime.Now.ToString() + " Uptime:" + DateTime.Now.Subtract(this.DtStarted).TotalHours.ToString("F3") + " h");
                    _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, "");
                }
                return;
            }

            dfile = args.ichReq.GetIchDownloadFile();
            if(dfile.Length>0)
            {
                // OK, we were in fact asked to provide file. 
                Trace.Debug("Transp. file download (HTTP GET FILE) from this node. dfile=" + dfile);
                Trace.Debug("Reading from: " + Environment.CurrentDirectory + "\\ich\\");
                Trace.Debug("Content-Type: " + _ichIf.GetContentType(dfile));
                string downloadsFolder = Environment.CurrentDirectory + OSExpert.GetPathSeparator() + "downloads";
                // Downloads are served only from the downloads folder under the current directory,
                // and the resolved path must stay inside it.
                string downloadFile = downloadsFolder + OSExpert.GetPathSeparator() + dfile;
                if (!IsPathInsideFolder(downloadsFolder, downloadFile))
                {
                    Trace.Error("ERROR: download of '" + dfile + "' outside of downloads folder refused");
                    // A path outside the folder is answered with "file not found".
                    args.responseString = _ichIf.MakeJsonStatus(false, "request processed at " + _processName, "file not found");
                    _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, "");
                    return;
                }
                _ichIf.SendFileResponse(ref args.ichReq, downloadFile, _ichIf.GetContentType(dfile).ContentType);
                return;
            }

            Trace.Debug("Sending ECHO/PING JSON text resp");
            // With no special function and no download file the request is treated as an echo,
            // answered with version, time and uptime in hours to three decimals.
            args.responseString = _ichIf.MakeJsonStatus(true, "this is ECHO response from " + _processName + " v" + _assemblyVersion + " @ " + DateTime.Now.ToString() + " Uptime:" + DateTime.Now.Subtract(this.DtStarted).TotalHours.ToString("F3") + " h");
            _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, "");
        }
    }
}
