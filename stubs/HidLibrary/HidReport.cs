// Stand-in for the HidLibrary package's report types.
using System;

namespace HidLibrary
{
    public class HidDeviceData
    {
        public enum ReadStatus
        {
            Success
        }

        internal readonly byte[] Bytes;

        public HidDeviceData(byte[] data, ReadStatus status)
        {
            Bytes = data;
        }
    }

    /// <summary>
    /// A report of reportSize bytes whose first byte is its ID; Data holds the rest.
    /// </summary>
    public class HidReport
    {
        internal readonly byte[] Bytes;
        public readonly byte[] Data;

        public HidReport(int reportSize, HidDeviceData deviceData)
        {
            Bytes = new byte[reportSize];
            Array.Copy(deviceData.Bytes, Bytes, Math.Min(reportSize, deviceData.Bytes.Length));
            Data = Bytes[1..];
        }
    }
}
