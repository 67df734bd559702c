namespace netco
{
    internal class Program
    {
        public static void Main(string[] args)
        {
            // Environment.Exit, not a return: after Main returns, Mono can wait up to a minute for
            // an idle thread pool thread before the process ends.
            System.Environment.Exit(new Core().Run(args));
        }
    }
}
