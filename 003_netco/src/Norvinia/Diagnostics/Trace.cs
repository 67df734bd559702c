using System;
using System.Net.Sockets;
using System.Text;

namespace Norvinia.Diagnostics
{
    /// <summary>
    /// Trace lines "yyyy-MM-dd HH:mm:ss.fff LEVEL text" go to the console, to an in-memory buffer
    /// and, once a trace port is set, as UDP datagrams to 127.0.0.1:port.
    /// </summary>
    public static class Trace
    {
        public const int MemoryBufferSize = 65536;

        private static readonly object _lock = new object();
        private static readonly StringBuilder _memoryBuffer = new StringBuilder();
        private static int _tracePort = 0;
        private static UdpClient _udp;

        public static void SetTracePort(int port)
        {
            lock (_lock)
            {
                _tracePort = port;
            }
        }

        public static void Debug(string text) { Write("DEBUG", text); }
        public static void Info(string text) { Write("INFO", text); }
        public static void Msg(string text) { Write("MSG", text); }
        public static void Warning(string text) { Write("WARNING", text); }
        public static void Error(string text) { Write("ERROR", text); }

        /// <summary>
        /// The last n characters of the in-memory trace.
        /// </summary>
        public static string GetMemoryBufferTrace(int n)
        {
            lock (_lock)
            {
                int length = Math.Min(n, _memoryBuffer.Length);
                return _memoryBuffer.ToString(_memoryBuffer.Length - length, length);
            }
        }

        private static void Write(string level, string text)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + text;
            lock (_lock)
            {
                FlexConsole.WriteLine(line);
                _memoryBuffer.Append(line).Append('\n');
                if (_memoryBuffer.Length > MemoryBufferSize) _memoryBuffer.Remove(0, _memoryBuffer.Length - MemoryBufferSize);
                if (_tracePort <= 0) return;
                try
                {
                    if (_udp == null) _udp = new UdpClient();
                    byte[] datagram = Encoding.UTF8.GetBytes(line);
                    _udp.Send(datagram, datagram.Length, "127.0.0.1", _tracePort);
                }
                catch (Exception)
                {
                    // nobody listening on the trace port is no reason to stop tracing
                }
            }
        }
    }
}
