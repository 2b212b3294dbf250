using System;
using System.Net.NetworkInformation;

namespace CyteVo.Licensing
{
    /// <summary>
    /// What ties a licence to one processor.
    /// </summary>
    internal static class FfLicense
    {
        /// <summary>
        /// The hardware address of the first interface that is up and not loopback, as
        /// AA:BB:CC:DD:EE:FF, or "" when there is none.
        /// </summary>
        public static string ProcessorMac()
        {
            try
            {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    byte[] mac = n.GetPhysicalAddress().GetAddressBytes();
                    if (mac.Length > 0) return BitConverter.ToString(mac).Replace('-', ':');
                }
            }
            catch (Exception) { }
            return "";
        }
    }
}
