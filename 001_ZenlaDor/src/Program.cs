/*
 * Runs the thumbstick calibration from the console. The main thread calls Process on one
 * ThumbstickUpdaterThread in a loop and prints each state change and each new non-empty result. A
 * background thread turns typed lines into calls or flag sets on the same updater. The two threads
 * share the updater and the quit flag. Main returns 0 once the state reaches Complete and 1 after
 * quit; end of input stops only the reader.
 */
using System;
using System.Threading;

namespace ZenlaDor
{
    /// <summary>
    /// Console start of the calibrator: ZenlaDor [notouchTimeout] [movingTimeout], in seconds.
    /// It steps the state machine about once a millisecond and takes typed commands on another
    /// thread.
    /// </summary>
    class Program
    {
        const string Commands = "Commands: centre, recentre, again, reset, quit";

        static int Main(string[] args)
        {
            // int.Parse throws on a non-numeric argument, which ends the program before anything
            // is printed. With no arguments, both timeouts are 5.
            int notouchTimeout = args.Length > 0 ? int.Parse(args[0]) : 5;
            int movingTimeout = args.Length > 1 ? int.Parse(args[1]) : 5;
            ThumbstickUpdaterThread updater = new ThumbstickUpdaterThread();
            updater.setTimeouts(notouchTimeout, movingTimeout);
            bool quit = false;

            Console.WriteLine(Commands);
            Thread input = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    // Trim accepts a command with spaces around it. Any other line, including an
                    // empty one, prints the command list again.
                    switch (line.Trim())
                    {
                        case "centre":
                            updater.FinishCenterCapture();
                            break;
                        case "recentre":
                            // recentre and again only set flags, which take effect through later
                            // Process steps. centre and reset call into the updater straight from
                            // this thread.
                            updater.recalibrateCenter = true;
                            break;
                        case "again":
                            updater.reset = true;
                            break;
                        case "reset":
                            updater.Reset();
                            break;
                        case "quit":
                            quit = true;
                            break;
                        default:
                            Console.WriteLine(Commands);
                            break;
                    }
                }
            });
            // Being a background thread, a reader still blocked in ReadLine does not keep the
            // process alive after Main returns.
            input.IsBackground = true;
            input.Start();

            // Starting at null makes the first pass always print the initial state.
            ThumbstickUpdaterThread.UpdaterState? state = null;
            // An empty result never replaces printed, so a message is not shown again when it
            // comes back after silent steps.
            string printed = "";
            while (true)
            {
                // Checked before each step, so a change made by a command is shown too.
                if (state != updater.getCurrentState())
                {
                    state = updater.getCurrentState();
                    Console.WriteLine("State: " + state);
                }
                // Complete is tested before quit, so if both hold the exit code is 0.
                if (state == ThumbstickUpdaterThread.UpdaterState.Complete)
                {
                    return 0;
                }
                if (quit)
                {
                    return 1;
                }
                string result = updater.Process();
                if (result != "" && result != printed)
                {
                    Console.WriteLine(result);
                    printed = result;
                }
                Thread.Sleep(1);
            }
        }
    }
}
