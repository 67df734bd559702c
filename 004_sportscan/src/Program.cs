/*
 * Polls the system's serial port names about every 33 ms, forever, and prints a timestamped line
 * whenever the number of ports changes. Key presses are also logged with their timing, so a port
 * appearing or vanishing can be lined up against a manual mark. All output goes through PrintTs,
 * which shares the static dtLast to show the milliseconds since the previous printed line.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace sportscan
{
    class Program
    {

        static DateTime dtLast = DateTime.Now;

        static public void GetInterfaceList(ref List<String> lst)
        {
            // Any exception is swallowed, so the caller gets whatever names were added before the
            // failure, possibly none, which Main then reports as a change in count.
            try
            {
                String[] ArrayComPortsNames = SerialPort.GetPortNames();
                foreach (String s in ArrayComPortsNames)
                {
                    lst.Add(s);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void PrintTs(string s)
        {
            DateTime dt = DateTime.Now;
            Console.Write(dt.ToString("yyyy-MM-dd HH:mm:ss.fff-"));
            // Padded to five digits, so 1234 ms prints as 01234; gaps above 99999 ms simply print
            // more digits.
            int ms = (int)dt.Subtract(dtLast).TotalMilliseconds;
            Console.Write(ms.ToString("00000"));
            Console.WriteLine(" " + s);
            dtLast = dt; // For next call, will show numer of ms since last call
        }

        static DateTime dtFirstKeyPress = DateTime.Now;
        static DateTime dtLastKeyPress = DateTime.Now;
        static int keyPressCounter = 0;

        static void Main(string[] args)
        {
            // Starting at -1 makes the first pass always print, even when no ports exist.
            int prev_count = -1;

            PrintTs("Scanning serial ports. Will notify any changes in count");

            while (true)
            {
                List<string> lst = new List<string>();
                GetInterfaceList(ref lst);

                string strPorts = "";
                foreach (string item in lst)
                {
                    strPorts += item + " ";
                }

                if (Console.KeyAvailable)
                {
                    Console.ReadKey();
                    keyPressCounter++;
                    var dtNow = DateTime.Now;
                    // On the first key both reference times are set to now, so it reports about 0
                    // ms for each.
                    if (keyPressCounter == 1)
                    {
                        dtFirstKeyPress = dtNow;
                        dtLastKeyPress = dtNow;
                    }
                    PrintTs("KEY #" + keyPressCounter.ToString() + ". From first " + ((int)(DateTime.Now.Subtract(dtFirstKeyPress).TotalMilliseconds)).ToString() + " ms, last " + ((int)(DateTime.Now.Subtract(dtLastKeyPress).TotalMilliseconds)).ToString() + " ms");
                    dtLastKeyPress = DateTime.Now;
                }

                // Only the count is compared, so one port replaced by another between polls goes
                // unreported.
                if (prev_count != lst.Count)
                {
                    PrintTs("COUNT " + lst.Count.ToString() + " |  " + strPorts);
                    Console.WriteLine(" ");
                    prev_count = lst.Count;
                }

                // Gives roughly 30 polls per second.
                Thread.Sleep(33);
            }

        }
    }
}
