using System.IO;


namespace Norvinia.Utils
{
    class Program
    {
        public static void Main(string[] args)
        {
            // All paths hang off the current directory rather than the executable's folder, so the
            // launch location decides where everything lands.
            string mongodbDir = Path.Combine(Directory.GetCurrentDirectory(), "mongodb");
            string confPath = Path.Combine(Directory.GetCurrentDirectory(), "mongodb\\mongodb.conf");
            string logPath = Path.Combine(Directory.GetCurrentDirectory(), "mongodb\\Data\\log\\mongod.log");
            string dbPath = Path.Combine(Directory.GetCurrentDirectory(), "mongodb\\Data\\db");

            // The top folder and the Data\log and Data\db folders, which mongod needs to start.
            if (!Directory.Exists(mongodbDir))
            {
                Directory.CreateDirectory(mongodbDir);
            }
            Directory.CreateDirectory(Path.Combine(mongodbDir, "Data\\log"));
            Directory.CreateDirectory(dbPath);


            // This StreamWriter replaces any existing mongodb.conf, so each run rewrites all four
            // settings as key=value lines, such as port=27027.
            using (var sw = new StreamWriter(confPath))
            {
                sw.WriteLine(string.Format("{0}={1}", "logpath", logPath));
                sw.WriteLine(string.Format("{0}={1}", "dbpath", dbPath));
                sw.WriteLine(string.Format("{0}={1}", "bind_ip ", "127.0.0.1"));
                sw.WriteLine(string.Format("{0}={1}", "port", "27027"));
            }
        }
    }
}
