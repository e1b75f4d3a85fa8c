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
        internal readonly byte ReportId;
        public readonly byte[] Data;

        public HidReport(int reportSize, HidDeviceData deviceData)
        {
            ReportId = deviceData.Bytes[0];
            Data = new byte[reportSize - 1];
            Array.Copy(deviceData.Bytes, 1, Data, 0, Math.Min(Data.Length, deviceData.Bytes.Length - 1));
        }

        internal byte[] GetBytes()
        {
            byte[] bytes = new byte[Data.Length + 1];
            bytes[0] = ReportId;
            Data.CopyTo(bytes, 1);
            return bytes;
        }
    }
}
