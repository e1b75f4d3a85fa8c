// Stand-in for the HidLibrary package's device: one handle on the simulated controller of
// Controller.cs.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace HidLibrary
{
    public class HidDevice : IDisposable
    {
        private readonly object monitorSync = new object();
        private bool isOpen = false;
        private Timer monitor;
        private bool wasPluggedIn;

        public event Action Inserted;
        public event Action Removed;

        public bool IsConnected
        {
            get { return Controller.PluggedIn; }
        }

        public void OpenDevice()
        {
            isOpen = true;
        }

        public void CloseDevice()
        {
            isOpen = false;
        }

        public void Dispose()
        {
            CloseDevice();
        }

        /// <summary>
        /// While on, the plug state is polled and Removed or Inserted is raised when it changes.
        /// </summary>
        public bool MonitorDeviceEvents
        {
            set
            {
                lock (monitorSync)
                {
                    if (value && monitor == null)
                    {
                        wasPluggedIn = IsConnected;
                        monitor = new Timer(state => CheckPlug(), null, 0, 20);
                    }
                    else if (!value && monitor != null)
                    {
                        monitor.Dispose();
                        monitor = null;
                    }
                }
            }
        }

        private void CheckPlug()
        {
            lock (monitorSync)
            {
                if (monitor == null || IsConnected == wasPluggedIn)
                {
                    return;
                }
                wasPluggedIn = !wasPluggedIn;
            }
            if (wasPluggedIn)
            {
                Inserted?.Invoke();
            }
            else
            {
                Removed?.Invoke();
            }
        }

        public void ReadReport(Action<HidReport> callback)
        {
            ReadReport(callback, 0);
        }

        /// <summary>
        /// Completes a few milliseconds later on another thread with the next input report. A read
        /// with a timeout ends WaitTimedOut when there is no report to send, and a read on an
        /// unplugged device ends NotConnected, both zero-filled. A read on a device that is closed
        /// or disposed never completes.
        /// </summary>
        public void ReadReport(Action<HidReport> callback, int timeout)
        {
            Task.Run(async () =>
            {
                HidDeviceData.ReadStatus status = HidDeviceData.ReadStatus.Success;
                byte[] report = null;
                while (report == null && status == HidDeviceData.ReadStatus.Success)
                {
                    await Task.Delay(4);
                    if (!isOpen)
                    {
                        return;
                    }
                    if (!IsConnected)
                    {
                        status = HidDeviceData.ReadStatus.NotConnected;
                    }
                    else
                    {
                        report = Controller.NextInputReport();
                        if (report == null && timeout > 0)
                        {
                            status = HidDeviceData.ReadStatus.WaitTimedOut;
                        }
                    }
                }
                callback(new HidReport(64, new HidDeviceData(report ?? new byte[64], status)));
            });
        }

        public bool ReadFeatureData(out byte[] data, byte reportId)
        {
            return Controller.ReadFeatureReport(reportId, out data);
        }

        public bool WriteFeatureData(byte[] data)
        {
            Controller.WriteFeatureReport(data);
            return true;
        }

        public Task<bool> WriteReportAsync(HidReport report, int timeout)
        {
            if (!isOpen || !IsConnected)
            {
                return Task.FromResult(false);
            }
            Controller.WriteOutputReport(report.Bytes);
            return Task.FromResult(true);
        }
    }
}
