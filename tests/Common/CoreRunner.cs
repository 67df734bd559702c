using System;
using System.IO;
using System.Threading;

namespace Tests.Common
{
    /// <summary>
    /// Runs the netco.Core of the part under test as its Program.Main does.
    /// </summary>
    public static class CoreRunner
    {
        /// <summary>
        /// Runs a Core with args on a free port, on a thread, and waits until it serves.
        /// </summary>
        public static string Start(out Thread thread, params string[] args)
        {
            int port = Http.FreePort();
            string[] all = new string[args.Length + 2];
            args.CopyTo(all, 0);
            all[args.Length] = "--port";
            all[args.Length + 1] = port.ToString();
            thread = new Thread(() => new netco.Core().Run(all)) { IsBackground = true };
            thread.Start();
            Http.WaitUntilServing(port);
            return "http://127.0.0.1:" + port + "/";
        }

        public static string Start(params string[] args)
        {
            Thread thread;
            return Start(out thread, args);
        }

        /// <summary>
        /// What Run prints for --help; rc is what it returns.
        /// </summary>
        public static string Help(out int rc)
        {
            var saved = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { rc = new netco.Core().Run(new[] { "--help" }); }
            finally { Console.SetOut(saved); }
            return sw.ToString();
        }
    }
}
