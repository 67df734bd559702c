namespace netco
{
    internal class Program
    {
        public static int Main(string[] args)
        {
            return new Core().Run(args);
        }
    }
}
