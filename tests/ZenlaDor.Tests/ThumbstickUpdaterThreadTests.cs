/*
 * Drives a ThumbstickUpdaterThread by calling Process in a loop, the same way the console program
 * does. Meanwhile, the base class feeds stick readings through the input file and collects the
 * reports written to the controller. Step records each non-empty result in order, and RunUntil and
 * RunFor step until a state is reached or a time has passed. CaptureCentre and Calibrate chain
 * these into the usual path: find the controller, capture the centre at rest, then move the sticks
 * round a circle. The tests check states, result strings, captured centres, tables and the exact
 * sequence of logged reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;
using State = ZenlaDor.ThumbstickUpdaterThread.UpdaterState;

namespace ZenlaDor.Tests
{
    public class ThumbstickUpdaterThreadTests : StandInController
    {
        /// <summary>
        /// Compared byte for byte with whole log lines.
        /// </summary>
        private static readonly byte[] Bootloader = { 0xD3, 0x43, 0x61, 0x74, 0x72, 0x69, 0x6E, 0x4D };
        // The restart and the finishing feature reports have the same bytes.
        private static readonly byte[] Restart = { 0xD3, 0x47, 0x65, 0x6F, 0x72, 0x67, 0x65, 0x4E };
        private readonly ThumbstickUpdaterThread updater;
        private readonly List<string> results = new List<string>();
        private string lastResult;

        public ThumbstickUpdaterThreadTests()
        {
            Hold(Rest);
            updater = new ThumbstickUpdaterThread();
            // No no-touch wait and a one-second moving timeout, which the travel test measures.
            updater.setTimeouts(0, 1);
        }

        /// <summary>
        /// Both sticks round their centres, one line every 10 degrees, kept within 0..255.
        /// </summary>
        private static string[] Travel(int leftCentre, int rightCentre, int radiusX, int radiusY)
        {
            // Example: centre 127 and radius 128 give 255 at cos 1. At cos -1 they give -1,
            // clamped to 0, so that radius spans the whole byte range.
            Func<int, int, double, int> at = (centre, radius, f) => Math.Clamp((int)Math.Round(centre + radius * f), 0, 255);
            // There are 36 steps of 10 degrees, with X from cosine and Y from sine on both sticks.
            // The controller reports the held lines in turn and wraps round after the last.
            return Enumerable.Range(0, 36).Select(step =>
            {
                double angle = step * Math.PI / 18;
                return string.Join(" ", at(leftCentre, radiusX, Math.Cos(angle)), at(leftCentre, radiusY, Math.Sin(angle)),
                    at(rightCentre, radiusX, Math.Cos(angle)), at(rightCentre, radiusY, Math.Sin(angle)));
            }).ToArray();
        }

        private void Step()
        {
            lastResult = updater.Process();
            // Sleeps only on silent steps, so runs of results are stepped through at once.
            // lastResult keeps an empty result too, which the validation test compares against.
            if (lastResult == "")
            {
                Thread.Sleep(1);
            }
            else
            {
                results.Add(lastResult);
            }
        }

        private void RunUntil(State state)
        {
            DateTime end = DateTime.Now.AddSeconds(15);
            while (updater.getCurrentState() != state)
            {
                Assert.True(DateTime.Now < end, "still in " + updater.getCurrentState());
                Step();
            }
        }

        private void RunFor(int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                Step();
            }
        }

        private void CaptureCentre()
        {
            // After the state is reached, 50 ms more of steps let the held readings be taken
            // before FinishCenterCapture ends the capture.
            RunUntil(State.ReadRawCentre);
            RunFor(50);
            updater.FinishCenterCapture();
            RunUntil(State.ReadRawData);
        }

        /// <summary>
        /// Centre at rest, then the sticks round a circle of radius 100, up to the given state.
        /// </summary>
        private void Calibrate(State until)
        {
            // Holds rest first because an earlier Calibrate leaves the travel lines held.
            Hold(Rest);
            CaptureCentre();
            Hold(Travel(127, 127, 100, 100));
            RunUntil(until);
        }

        [Fact]
        public void FindsTheControllerAndWaitsForTestMode()
        {
            Unplug();
            // While unplugged, 200 ms of steps make no progress past searching.
            RunFor(200);
            Assert.Equal(State.SearchingForController, updater.getCurrentState());

            Hold(Rest);
            RunUntil(State.CheckTestMode);
            // The last report written must be output report 0x05 with TEST in bytes 15-18, which
            // puts the controller in test mode.
            Assert.Equal("TEST"u8.ToArray(), Log().Last().Skip(15).Take(4));
            // A report without TEST takes test mode off again, so later reports carry version 1.2.
            // The updater must then show Not in Test Mode and try again.
            updater.Vantage.SetControllerData(0, 0, 0, false, 0, 0, false, 0, false, 0, false, 0, false, 0, false, false);
            RunUntil(State.PlaceIntoTestMode);
            Assert.Equal("Not in Test Mode", results.Last());
            RunUntil(State.ReadRawCentre);
        }

        [Fact]
        public void CentreCaptureTakesTheHeldReadings()
        {
            RunUntil(State.ReadRawCentre);
            // Moving the right X by 44 from rest during centre capture leads to ThumbsticksMoved.
            Hold("127 127 171 127");
            RunUntil(State.ThumbsticksMoved);
            Assert.Equal("Sticks Have Moved!", results.Last());

            Hold("120 130 100 170");
            RunFor(50);
            // The flag alone brings the updater back to centre capture with the new readings held.
            updater.recalibrateCenter = true;
            RunUntil(State.ReadRawCentre);
            RunFor(50);
            updater.FinishCenterCapture();
            RunUntil(State.ReadRawData);
            Assert.Equal("Move the Sticks", results.Last());
            Assert.Equal(new[] { 120, 130, 100, 170 }, new[] { updater.leftXCentre, updater.leftYCentre, updater.rightXCentre, updater.rightYCentre });
        }

        [Fact]
        public void TravelCaptureWaitsForBothXAxesThenTheTimeout()
        {
            CaptureCentre();
            // The two holds differ only in the right stick's low X reading, 101 here and 100
            // below. With 101, the state must stay in ReadRawData for 1.5 s.
            Hold("27 127 180 127", "227 127 101 127");
            RunFor(1500);
            Assert.Equal(State.ReadRawData, updater.getCurrentState());

            Hold("27 127 180 127", "227 127 100 127");
            DateTime moved = DateTime.Now;
            RunUntil(State.CalculateMinMax);
            // The timer restarts at the last step before the full travel is read, up to a step early.
            Assert.True(DateTime.Now - moved >= TimeSpan.FromSeconds(0.99));
        }

        [Fact]
        public void TablesFollowTheCentreAndTravel()
        {
            // Centres three off rest in opposite directions give the offsets asserted below,
            // matching 127 minus each centre: 127 - 130 = -3 and 127 - 124 = 3.
            Hold("130 130 124 124");
            CaptureCentre();
            Hold(Travel(130, 124, 100, 100));
            RunUntil(State.PsKey31);

            Assert.Contains("Offsets,-3, -3, 3, 3", results);
            Assert.Contains("Gain Factors," + string.Join(", ", Enumerable.Repeat(1.4416973127369779.ToString(), 8)), results);
            Assert.Equal("Parse Passed", results.Last());
        }

        [Theory]
        [InlineData(128, 128, "")]
        [InlineData(100, 72, "Parse Failed")]
        public void ValidationStopsInErrorValidation(int radiusX, int radiusY, string result)
        {
            CaptureCentre();
            Hold(Travel(127, 127, radiusX, radiusY));
            RunUntil(State.ErrorValidation);
            Assert.Equal(result, lastResult);
            // ErrorValidation holds through further steps; only a reset leaves it.
            RunFor(50);
            Assert.Equal(State.ErrorValidation, updater.getCurrentState());
        }

        [Fact]
        public void WritesTheKeysInBootloaderMode()
        {
            Calibrate(State.WaitForReset);
            // The first step in WaitForReset gives Attempt Two.
            Step();
            Assert.Equal("Attempt Two", lastResult);

            List<byte[]> log = Log();
            // i starts right after the first bootloader report. FindIndex gives -1 when it is
            // absent, which makes i 0.
            int i = log.FindIndex(report => report.SequenceEqual(Bootloader)) + 1;
            for (int key = 0; key < 16; key++)
            {
                // First pass: 16 packets for keys 0x51 to 0x60, each with zero words, offset 0 and
                // 60 zero bytes.
                Assert.Equal(new byte[] { 0xFF, 0, (byte)(0x51 + key), 0 }.Concat(new byte[60]), log[i++]);
            }
            Assert.Equal(Restart, log[i++]);
            Assert.Equal(Bootloader, log[i++]);
            // Second pass: keys 0-3, then all 16. Each key takes one packet per 30 words, and one
            // even at zero words. For 70 words the offsets are 0, 30 and 60.
            foreach (int key in new[] { 0, 1, 2, 3 }.Concat(Enumerable.Range(0, 16)))
            {
                int words = log[i][1];
                for (int offset = 0; offset == 0 || offset < words; offset += 30)
                {
                    byte[] packet = log[i++];
                    Assert.Equal(new[] { 0xFF, words, 0x51 + key, offset }, packet.Take(4).Select(b => (int)b));
                    // Bytes past the payload, 2 per word capped at 60, must be zero. At 70 words,
                    // the packet at offset 60 carries 20 bytes, so bytes 24 on are checked.
                    Assert.All(packet.Skip(4 + Math.Min(60, 2 * (words - offset))), b => Assert.Equal(0, b));
                }
            }
            Assert.Equal(Restart, log[i++]);
            // Nothing may follow the final restart report.
            Assert.Equal(i, log.Count);
        }

        [Fact]
        public void SecondAttemptRunsTheWholeCalibrationAgain()
        {
            Calibrate(State.WaitForReset);
            RunFor(50);
            Assert.Equal(State.WaitForReset, updater.getCurrentState());

            // Setting the flag in WaitForReset starts the whole calibration again, centre capture
            // included.
            updater.reset = true;
            Calibrate(State.Complete);
            Assert.Equal(2, results.Count(result => result == "Parse Passed"));
            Assert.Equal(2, results.Count(result => result == "FinishedData,Finished Sending Data"));
            Assert.Null(updater.Vantage);
        }

        [Fact]
        public void ResetStartsAgainFromSearching()
        {
            CaptureCentre();
            Hold(Travel(127, 127, 128, 128));
            RunUntil(State.ErrorValidation);

            // Reset leaves ErrorValidation at once, with no Process step between.
            updater.Reset();
            Assert.Equal(State.SearchingForController, updater.getCurrentState());
            Calibrate(State.PsKey31);
            Assert.Equal("Parse Passed", results.Last());
        }
    }
}
