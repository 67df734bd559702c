using System.Collections.Generic;
using System.IO;
using Norvinia.Diagnostics;
using Norvinia.Protocol;

namespace Norvinia.Configuration
{
    /// <summary>
    /// Settings from the command line ("--name value") over a JSON settings file. The file is the
    /// one named by --settings, else defaultFile in the working folder when it is there.
    /// </summary>
    public class FlexSettings
    {
        private Dictionary<string, string> _commandLine = new Dictionary<string, string>();
        private LightJsmn _file;

        public FlexSettings(string[] args, string defaultFile)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--")) continue;
                string name = args[i].Substring(2);
                string value = "";
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) value = args[++i];
                _commandLine[name] = value;
            }

            string fileName = GetSetting("settings", defaultFile);
            if (!File.Exists(fileName))
            {
                if (_commandLine.ContainsKey("settings")) Trace.Error("FlexSettings: settings file '" + fileName + "' not found");
                return;
            }
            _file = new LightJsmn();
            if (_file.Parse(File.ReadAllText(fileName)) != LightJsmn.jsmnerr_t.JSMN_SUCCESS)
            {
                Trace.Error("FlexSettings: settings file '" + fileName + "' is not valid JSON, not used");
                _file = null;
            }
        }

        /// <summary>
        /// The command line's value, else the settings file's, else defaultValue.
        /// </summary>
        public string GetSetting(string name, string defaultValue)
        {
            string value;
            if (_commandLine.TryGetValue(name, out value)) return value;
            value = defaultValue;
            if (_file != null) _file.SmartUpdateStringValue(name, ref value);
            return value;
        }
    }
}
