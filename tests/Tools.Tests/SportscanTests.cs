/*
 * Tests two static helpers of sportscan.Program. PrintTs prints a line with a timestamp and the
 * milliseconds since the previous call; GetInterfaceList appends the serial port names to the
 * caller's list. Console.Out is swapped for a StringWriter to capture the output and restored in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tools.Tests
{
    public class SportscanTests
    {
        [Fact]
        public void PrintTsStampsTheLineWithMillisecondsSinceTheLastCall()
        {
            var saved = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try
            {
                // The first call's count depends on earlier calls, so only the second line is
                // checked.
                sportscan.Program.PrintTs("first");
                Thread.Sleep(120);
                sportscan.Program.PrintTs("second");
            }
            finally
            {
                // Restored in finally so other tests keep the real console even if PrintTs throws.
                Console.SetOut(saved);
            }
            string[] lines = sw.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            // Expected shape: local time with milliseconds, a dash, a five-digit zero-padded
            // count, then the text.
            Match m = Regex.Match(lines[1], @"^(\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3})-(\d{5}) second$");
            Assert.True(m.Success, lines[1]);
            int ms = int.Parse(m.Groups[2].Value);
            // The test slept 120 ms, so the count should be at least 110, allowing for timer
            // granularity; 5000 allows for a slow machine.
            Assert.InRange(ms, 110, 5000);
            DateTime stamp = DateTime.ParseExact(m.Groups[1].Value, "yyyy-MM-dd HH:mm:ss.fff", null);
            Assert.InRange((DateTime.Now - stamp).TotalSeconds, 0, 60);
        }

        [Fact]
        public void GetInterfaceListAppendsToTheCallersList()
        {
            var lst = new List<string> { "kept" };
            sportscan.Program.GetInterfaceList(ref lst);
            Assert.Equal("kept", lst[0]);
            // Everything after the kept item must match GetPortNames in order.
            Assert.Equal(new List<string>(SerialPort.GetPortNames()), lst.GetRange(1, lst.Count - 1));
        }
    }
}
