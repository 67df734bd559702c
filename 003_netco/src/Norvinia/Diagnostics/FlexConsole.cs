using System;

namespace Norvinia.Diagnostics
{
    /// <summary>
    /// Console output of the programs.
    /// </summary>
    public static class FlexConsole
    {
        public static void WriteLine(string text)
        {
            Console.WriteLine(text);
        }
    }
}
