/*
 * Swaps Console.Out for an in-memory writer on StartCapture and restores it on StopCapture, which
 * returns the captured text. All state is static, so StopCapture needs an earlier StartCapture,
 * and overlapping captures share one buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace EnterpriseIQ.Web.Helper
{
    public static class ConsoleCapture
    {
        static StringWriter sw;
        static TextWriter originalConsoleOut;
        static List<string> consoleLines;

        public static void StartCapture()
        {
            sw = new StringWriter();
            originalConsoleOut = Console.Out;
            Console.SetOut(sw);
            consoleLines = new List<string>();
        }

        public static List<string> StopCapture()
        {
            Console.SetOut(originalConsoleOut);
            sw.Flush();
            string output = sw.ToString();
            // Blank lines are dropped, so "a", an empty line and "b" give two entries.
            consoleLines.AddRange(output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            sw.Dispose();
            return consoleLines;
        }
    }
}
