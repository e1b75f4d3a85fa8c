// Stand-in for the HidLibrary package: finds the simulated controller of Controller.cs.
using System.Collections.Generic;
using System.Linq;

namespace HidLibrary
{
    public static class HidDevices
    {
        /// <summary>
        /// Yields one new device for the simulated controller while it is plugged in and asked
        /// for by its vendor and product ID, otherwise nothing.
        /// </summary>
        public static IEnumerable<HidDevice> Enumerate(int vendorId, params int[] productIds)
        {
            if (vendorId == 0x2E95 && productIds.Contains(0x7725) && Controller.PluggedIn)
            {
                yield return new HidDevice();
            }
        }
    }

    /// <summary>
    /// Stand-in for the package's enumerator of fast-read devices; VantageController only creates
    /// it.
    /// </summary>
    public class HidFastReadEnumerator
    {
    }
}
