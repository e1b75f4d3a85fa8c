// Stand-in for the controller (vendor 0x2E95, product 0x7725) behind the HidLibrary package;
// no real device is touched. See README.md for how to drive it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HidLibrary
{
    /// <summary>
    /// The one simulated controller. It is plugged in while the file named by VANTAGE_INPUT
    /// exists; each input report takes the next line of that file. Reports written to it are
    /// appended to the file named by VANTAGE_LOG.
    /// </summary>
    internal static class Controller
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<byte, byte[]> featureReports = new Dictionary<byte, byte[]>();
        private static bool testMode = false;
        private static int lineIndex = 0;

        private static string InputPath
        {
            get { return Environment.GetEnvironmentVariable("VANTAGE_INPUT"); }
        }

        public static bool PluggedIn
        {
            get { return File.Exists(InputPath); }
        }

        /// <summary>
        /// Builds a 64-byte input report (ID 0x01) from the next non-blank line of the input file:
        /// decimal bytes from the left stick X byte on, missing bytes 0. Bytes 25 and 26 of the
        /// data carry the firmware version, "0.8" in test mode. Returns null when there is no line.
        /// </summary>
        public static byte[] NextInputReport()
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(InputPath).Where(line => line.Trim() != "").ToArray();
            }
            catch (IOException)
            {
                return null;
            }
            if (lines.Length == 0)
            {
                return null;
            }
            byte[] report = new byte[64];
            report[0] = 0x01;
            lock (sync)
            {
                lineIndex = lineIndex % lines.Length;
                string[] values = lines[lineIndex].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < values.Length && i < report.Length - 1; i++)
                {
                    byte.TryParse(values[i], out report[i + 1]);
                }
                lineIndex++;
                report[26] = (byte)(testMode ? '0' : '1');
                report[27] = (byte)(testMode ? '8' : '2');
            }
            return report;
        }

        /// <summary>
        /// Output report 0x05 puts the controller in test mode when its bytes 15-18 read TEST,
        /// and takes it out of test mode otherwise.
        /// </summary>
        public static void WriteOutputReport(byte[] report)
        {
            lock (sync)
            {
                if (report[0] == 0x05)
                {
                    testMode = report[15] == 'T' && report[16] == 'E' && report[17] == 'S' && report[18] == 'T';
                }
                Log(report);
            }
        }

        public static void WriteFeatureReport(byte[] report)
        {
            lock (sync)
            {
                featureReports[report[0]] = (byte[])report.Clone();
                Log(report);
            }
        }

        /// <summary>
        /// Gives back the last feature report written with this ID in a 64-byte buffer, or false
        /// when none was written.
        /// </summary>
        public static bool ReadFeatureReport(byte reportId, out byte[] data)
        {
            data = new byte[64];
            data[0] = reportId;
            lock (sync)
            {
                byte[] written;
                if (!featureReports.TryGetValue(reportId, out written))
                {
                    return false;
                }
                Array.Copy(written, data, Math.Min(written.Length, data.Length));
                return true;
            }
        }

        private static void Log(byte[] report)
        {
            string logPath = Environment.GetEnvironmentVariable("VANTAGE_LOG");
            if (!string.IsNullOrEmpty(logPath))
            {
                File.AppendAllText(logPath, string.Join(" ", report) + Environment.NewLine);
            }
        }
    }
}
