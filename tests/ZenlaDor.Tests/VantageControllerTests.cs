/*
 * Checks VantageController against the HidLibrary controller of Controller.cs. Held input lines
 * must arrive decoded through OnButtonChanged. SetControllerData and SendFeature must produce the
 * expected logged reports. Stop, Close, Destroy, unplugging and ReOpen must start or end the chain
 * of reads. Each test holds lines or unplugs through the base class, builds one or more
 * controllers, then waits on event counts or reads the log.
 */
using System.Linq;
using System.Threading;
using VantageLibrary;
using Xunit;

namespace ZenlaDor.Tests
{
    public class VantageControllerTests : StandInController
    {
        private static void SetLightBar(VantageController controller, bool testEnable)
        {
            // In report 0x05, the first three numbers land at bytes 6-8, then 4 and 5 at bytes 4
            // and 5, and 6, 7, 8 and 9 at bytes 19, 20, 22 and 21. testEnable writes TEST at bytes
            // 15-18.
            controller.SetControllerData(1, 2, 3, true, 4, 5, true, 6, true, 7, false, 8, true, 9, false, testEnable);
        }

        [Fact]
        public void InputReportsReachOnButtonChangedDecoded()
        {
            // Each number is one byte from report byte 1 on. Data bytes 25 and 26 are overwritten
            // with the firmware version, so the 0 0 there are never decoded. Pairs read low byte
            // first: 52 18 gives 0x1234, 255 255 gives -1, and 0 128 gives -32768.
            Hold("10 20 30 40 163 150 2 200 100 52 18 90 255 255 0 128 1 0 254 255 52 18 255 127 0 0 0 23 0 101 0 0 0 0 7 16 50 84 9 255 175 18 100 150 200 57 228 9 18 52 77 1 2 3 1 2 5 11 12 1 2");
            VantageController controller = new VantageController();
            VantageButtonStates b = null;
            controller.OnButtonChanged += (sender, args) => b = args.Buttons;
            SetLightBar(controller, true);
            // Earlier reports carry version 1. The wait lasts until a report read after
            // SetLightBar turned test mode on.
            WaitFor(() => b != null && b.FirstCharFwVersion == '0');

            Assert.Equal(new[] { 10, 20, 30, 40 }, new[] { b.LeftStickX, b.LeftStickY, b.RightStickX, b.RightStickY }.Select(v => (int)v));
            Assert.Equal(new[] { true, false, true, false }, new[] { b.Triangle, b.Circle, b.X, b.Square });
            Assert.Equal(3, b.DPAD);
            Assert.Equal(new[] { true, false, false, true, false, true, true, false }, new[] { b.R3, b.L3, b.Options, b.Share, b.R2, b.L2, b.R1, b.L1 });
            Assert.Equal(new[] { true, false }, new[] { b.TouchPadButton, b.PS });
            Assert.Equal(new[] { 200, 100 }, new[] { (int)b.L2_Gauge, b.R2_Gauge });
            Assert.Equal(0x1234, b.MotionSensor_TimeStamp);
            Assert.Equal(new[] { true, false, true, false, false, true, false, true }, new[] { b.PaddleConnected, b.SecurityIcComms, b.GyroComms, b.LinearTouchComms, b.XYTouchComms, b.AudioCodecComms, b.BluetoothSwitch, b.EMRMode });
            Assert.Equal(new short[] { -1, -32768, 1, -2, 0x1234, 32767 }, new[] { b.XAngular, b.YAngular, b.ZAngular, b.XAcceleration, b.YAcceleration, b.ZAcceleration });
            Assert.Equal("08", "" + b.FirstCharFwVersion + b.SecondCharFwVersion);
            Assert.Equal(new[] { 7, 23, 5, 101 }, new[] { b.BatteryLevel, b.TESTBattery, b.BatteryLevelBT, b.BTBattery }.Select(v => (int)v));
            Assert.Equal(new[] { true, true, true, false }, new[] { b.Charging, b.MicDetect, b.HeadphoneDetect, b.ChargingBT });
            Assert.Equal(new short[] { 7, 0x210, 0x543, 9, 0xFFF, 0x12A }, new[] { b.ID1, b.X_Touch1, b.Y_Touch1, b.ID2, b.X_Touch2, b.Y_Touch2 });
            Assert.Equal(new[] { 401, 602, 803, 40, 81, 122, 163, 801, 402 }, new[] { b.PaddleADC, b.BatteryADC, b.HPDetectADC, b.LeftXADC, b.LeftYADC, b.RightXADC, b.RightYADC, b.LeftTriggerADC, b.RightTriggerADC });
            Assert.Equal(new[] { 0x1234, 77, 0x010203, 258, 5 }, new[] { b.Nap, b.Uap, b.Lap, b.TimeOn, b.PsKeyResets });
            Assert.Equal(new[] { 11, 12, 258 }, new[] { b.HighGID, b.HighGDuration, b.HighGTimestamp });
        }

        [Fact]
        public void SetControllerDataSendsOutputReportFive()
        {
            Hold(Rest);
            VantageController controller = new VantageController();
            SetLightBar(controller, false);
            SetLightBar(controller, true);

            // The first line is the report sent with testEnable false; the second is the same
            // report with TEST added.
            byte[][] reports = Log().ToArray();
            byte[] expected = new byte[32];
            new byte[] { 0x05, 0x93, 0, 0, 4, 5, 1, 2, 3 }.CopyTo(expected, 0);
            new byte[] { 6, 7, 9, 8 }.CopyTo(expected, 19);
            Assert.Equal(expected, reports[0]);
            "TEST"u8.ToArray().CopyTo(expected, 15);
            Assert.Equal(expected, reports[1]);
        }

        [Fact]
        public void SendFeatureWritesAReportThatReadsBack()
        {
            Unplug();
            VantageController absent = new VantageController();
            byte[] request = { 0x30 };
            // With nothing plugged in, both overloads return false.
            Assert.False(absent.SendFeature(new byte[] { 0x30, 1 }));
            Assert.False(absent.SendFeature(ref request));

            Hold(Rest);
            VantageController controller = new VantageController();
            Assert.True(controller.SendFeature(new byte[] { 0x30, 1, 2, 3 }));
            // The ref overload replaces request with a 64-byte buffer: the last bytes written
            // under that ID, then zeros.
            Assert.True(controller.SendFeature(ref request));
            Assert.Equal(64, request.Length);
            Assert.Equal(new byte[] { 0x30, 1, 2, 3, 0 }, request.Take(5));
        }

        [Fact]
        public void StopCloseAndDestroyEndTheReports()
        {
            Unplug();
            VantageController absent = new VantageController();
            // Close and Destroy on a controller that found no device must not throw.
            absent.Close();
            absent.Destroy();

            Hold(Rest);
            VantageController stopped = new VantageController();
            int count = 0;
            stopped.OnButtonChanged += (sender, args) => count++;
            WaitFor(() => count > 0);
            stopped.Stop();
            WaitFor(() => stopped.reportsStopped);
            AssertNoMoreReports(() => count);

            VantageController closed = new VantageController();
            closed.OnButtonChanged += (sender, args) => count++;
            WaitFor(() => count > 2);
            closed.Close();
            AssertNoMoreReports(() => count);

            VantageController destroyed = new VantageController();
            destroyed.OnButtonChanged += (sender, args) => count++;
            WaitFor(() => count > 4);
            destroyed.Destroy();
            AssertNoMoreReports(() => count);
        }

        private static void AssertNoMoreReports(System.Func<int> count)
        {
            // The 30 ms let a read already under way finish before the 100 ms count must stay at
            // zero.
            Thread.Sleep(30);
            Assert.Equal(0, CountFor(count, 100));
        }

        [Fact]
        public void ReadingGoesOnAfterUnplugAndPlugIn()
        {
            Hold("1 2 3 4");
            VantageController controller = new VantageController();
            byte leftX = 0;
            int count = 0;
            controller.OnButtonChanged += (sender, args) => { leftX = args.Buttons.LeftStickX; count++; };
            WaitFor(() => leftX == 1);
            // before is the event count over 300 ms with one read chain, the base for telling one
            // chain from two at the end.
            int before = CountFor(() => count, 300);

            // With nothing to send, the reads time out and raise nothing.
            Hold();
            Thread.Sleep(100);
            Assert.Equal(1, leftX);

            Unplug();
            // The plug watch polls every 20 ms, so 100 ms unplugged is enough for it to see the
            // removal.
            Thread.Sleep(100);
            Hold("9 2 3 4");
            WaitFor(() => leftX == 9);
            // One read chain goes on, not the old one and a new one beside it.
            Assert.True(CountFor(() => count, 300) < before * 1.5);
        }

        private static int CountFor(System.Func<int> count, int milliseconds)
        {
            int start = count();
            Thread.Sleep(milliseconds);
            return count() - start;
        }

        [Fact]
        public void ReOpenFindsTheControllerOncePluggedIn()
        {
            Unplug();
            VantageController controller = new VantageController();
            byte leftX = 0;
            controller.OnButtonChanged += (sender, args) => leftX = args.Buttons.LeftStickX;
            // A controller built while unplugged reports itself detached.
            Assert.False(controller.isAttached());

            Hold("5 6 7 8");
            controller.ReOpen();
            // isAttached is true straight after ReOpen, without waiting for the plug watch.
            Assert.True(controller.isAttached());
            WaitFor(() => leftX == 5);
        }
    }
}
