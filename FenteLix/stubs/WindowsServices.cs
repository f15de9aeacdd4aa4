// Stand-ins for Windows parts this machine lacks: the hotspot driver's library (DriverLib), crash
// reporting (Analytics; it only logs and sends nothing anywhere) and the Network List Manager,
// which knows no DNS server here.
using System.Net.NetworkInformation;
using FenteLix;
using Ixledor;
using log4net;

namespace DriverLib
{
    public class DriverLib
    {
        /// <summary>
        /// The MAC of the hotspot adapter, empty when there is none.
        /// </summary>
        public static string GetPrivateAdapterMac()
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (StringHelper.isSameGuid(ni.Id, IxledorNOWService.GetHotspotNIC()))
                    return new Inssider.MacAddress(ni.GetPhysicalAddress().GetAddressBytes()).ToString();
            }
            return string.Empty;
        }
    }
}

namespace Analytics
{
    public class Reporting
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(Reporting));

        public static void logCrashWithFullLog(uint errorNumber)
        {
            log.Warn(string.Format("Crash report 0x{0:X8}", errorNumber));
        }

        public static void logCrashWithFullLog(string message)
        {
            log.Warn("Crash report: " + message);
        }
    }
}

namespace FenteLix
{
    public class NetworkListManager
    {
        public static string getInterfaceDnsIp(string mac)
        {
            return null;
        }
    }
}
