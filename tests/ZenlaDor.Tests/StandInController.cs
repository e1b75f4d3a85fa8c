using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using VantageLibrary;
using Xunit;

// The stand-in controller is one device for the whole process, so tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenlaDor.Tests
{
    /// <summary>
    /// Points the stand-in controller at one input file and log, and gives each test a fresh log
    /// and no read chains left from earlier tests.
    /// </summary>
    public abstract class StandInController : IDisposable
    {
        protected const string Rest = "127 127 127 127";
        private static readonly string folder = Path.Combine(Path.GetTempPath(), "ZenlaDor.Tests");
        private static readonly string inputPath = Path.Combine(folder, "sticks.txt");
        private static readonly string logPath = Path.Combine(folder, "log.txt");

        /// <summary>
        /// The tests wait on pool threads, as does the runner; more of them keep the stand-in's
        /// reads and plug checks from queueing behind those waits.
        /// </summary>
        static StandInController()
        {
            ThreadPool.SetMinThreads(8, 8);
        }

        protected StandInController()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("VANTAGE_INPUT", inputPath);
            Environment.SetEnvironmentVariable("VANTAGE_LOG", logPath);
            File.Delete(logPath);
        }

        /// <summary>
        /// Plugs the controller in, reporting these lines in turn; the file is replaced whole so
        /// that no report reads it half written.
        /// </summary>
        protected void Hold(params string[] lines)
        {
            File.WriteAllLines(inputPath + ".new", lines);
            File.Move(inputPath + ".new", inputPath, true);
        }

        protected void Unplug()
        {
            File.Delete(inputPath);
        }

        /// <summary>
        /// The reports written to the controller, oldest first.
        /// </summary>
        protected List<byte[]> Log()
        {
            if (!File.Exists(logPath))
            {
                return new List<byte[]>();
            }
            return File.ReadAllLines(logPath).Select(line => line.Split(' ').Select(byte.Parse).ToArray()).ToList();
        }

        protected static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Every controller shares one device handle, and every device keeps watching the plug.
        /// A controller made while unplugged clears the handle, so each read chain ends; the
        /// devices then see the controller plugged in again while no handle can be rearmed.
        /// </summary>
        public void Dispose()
        {
            Unplug();
            new VantageController();
            Thread.Sleep(50);
            Hold(Rest);
            Thread.Sleep(50);
        }
    }
}
