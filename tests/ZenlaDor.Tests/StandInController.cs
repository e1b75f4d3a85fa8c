using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The stand-in controller is one device for the whole process, so tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenlaDor.Tests
{
    /// <summary>
    /// Points the stand-in controller at a fresh input file and log for each test, and unplugs
    /// it afterwards.
    /// </summary>
    public abstract class StandInController : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string inputPath;
        private readonly string logPath;

        protected StandInController()
        {
            Directory.CreateDirectory(folder);
            inputPath = Path.Combine(folder, "sticks.txt");
            logPath = Path.Combine(folder, "log.txt");
            Environment.SetEnvironmentVariable("VANTAGE_INPUT", inputPath);
            Environment.SetEnvironmentVariable("VANTAGE_LOG", logPath);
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

        public void Dispose()
        {
            Unplug();
            Thread.Sleep(50);
            Directory.Delete(folder, true);
        }
    }
}
