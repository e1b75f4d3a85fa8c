// Stand-in for the HidLibrary package's report types.
using System;

namespace HidLibrary
{
    public class HidDeviceData
    {
        public enum ReadStatus
        {
            Success,
            WaitTimedOut,
            NotConnected
        }

        internal readonly byte[] Bytes;
        internal readonly ReadStatus Status;

        public HidDeviceData(byte[] data, ReadStatus status)
        {
            Bytes = data;
            Status = status;
        }
    }

    /// <summary>
    /// A report of reportSize bytes whose first byte is its ID; Data holds the rest.
    /// </summary>
    public class HidReport
    {
        internal readonly byte[] Bytes;
        public readonly byte[] Data;
        public readonly HidDeviceData.ReadStatus ReadStatus;

        public HidReport(int reportSize, HidDeviceData deviceData)
        {
            Bytes = new byte[reportSize];
            Array.Copy(deviceData.Bytes, Bytes, Math.Min(reportSize, deviceData.Bytes.Length));
            Data = Bytes[1..];
            ReadStatus = deviceData.Status;
        }
    }
}
