// Stand-in for the Windows NDIS filter driver and its API (this machine has no such driver).
// The driver always opens and is loaded; its TCP/IP-bound adapters are this machine's network
// interfaces, named "\DEVICE\" + the interface's id, with their real MAC. A PPP interface, or one
// other than loopback with no hardware address (a tun device), is a WAN adapter with one RAS link.
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Win32APISPace;

namespace NdisapiSpace
{
    public enum NDIS_MEDIUM : uint
    {
        NdisMedium802_3 = 0,
        NdisMediumWan = 3
    }

    public struct TCP_AdapterList
    {
        public uint m_nAdapterCount;
        public byte[] m_szAdapterNameList;
        public IntPtr[] m_nAdapterHandle;
        public uint[] m_nAdapterMediumList;
        public byte[] m_czCurrentAddress;
    }

    public struct ADAPTER_MODE
    {
        public IntPtr hAdapterHandle;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RAS_LINK_INFO
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] LocalAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 600)]
        public byte[] ProtocolBuffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RAS_LINKS
    {
        public uint nNumberOfLinks;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public RAS_LINK_INFO[] RasLinks;
    }

    public class Ndisapi
    {
        const int MaxAdapters = 32;

        // The interfaces as the last GetTcpipBoundAdaptersInfo saw them; handle i + 1 is entry i.
        private static NetworkInterface[] bound = new NetworkInterface[0];

        public static uint GetMTUDecrement()
        {
            return 0;
        }

        public static uint GetAdaptersStartupMode()
        {
            return 0;
        }

        public static IntPtr OpenFilterDriver(string driverName)
        {
            return new IntPtr(1);
        }

        public static void CloseFilterDriver(IntPtr hOpen)
        {
        }

        public static bool IsDriverLoaded(IntPtr hOpen)
        {
            return hOpen != IntPtr.Zero;
        }

        public static bool GetTcpipBoundAdaptersInfo(IntPtr hOpen, ref TCP_AdapterList adapters)
        {
            NetworkInterface[] all = NetworkInterface.GetAllNetworkInterfaces();
            bound = new NetworkInterface[Math.Min(all.Length, MaxAdapters)];
            Array.Copy(all, bound, bound.Length);

            adapters.m_nAdapterCount = (uint)bound.Length;
            adapters.m_szAdapterNameList = new byte[MaxAdapters * 256];
            adapters.m_nAdapterHandle = new IntPtr[MaxAdapters];
            adapters.m_nAdapterMediumList = new uint[MaxAdapters];
            adapters.m_czCurrentAddress = new byte[MaxAdapters * 6];
            for (int i = 0; i < bound.Length; i++)
            {
                Encoding.Default.GetBytes(@"\DEVICE\" + bound[i].Id, 0, bound[i].Id.Length + 8, adapters.m_szAdapterNameList, i * 256);
                adapters.m_nAdapterHandle[i] = new IntPtr(i + 1);
                adapters.m_nAdapterMediumList[i] = (uint)(IsWan(bound[i]) ? NDIS_MEDIUM.NdisMediumWan : NDIS_MEDIUM.NdisMedium802_3);
                byte[] mac = bound[i].GetPhysicalAddress().GetAddressBytes();
                Array.Copy(mac, 0, adapters.m_czCurrentAddress, i * 6, Math.Min(mac.Length, 6));
            }
            return true;
        }

        /// <summary>
        /// The friendly name of the interface whose driver name starts at offset.
        /// </summary>
        public static string ConvertAdapterName(byte[] nameList, int offset, uint platformId, uint majorVersion)
        {
            string driverName = Encoding.Default.GetString(nameList, offset, 256).TrimEnd('\0');
            string id = driverName.Substring(driverName.LastIndexOf('\\') + 1);
            foreach (NetworkInterface ni in bound)
            {
                if (ni.Id == id)
                    return ni.Name;
            }
            return id;
        }

        public static bool GetAdapterMode(IntPtr hOpen, ref ADAPTER_MODE mode)
        {
            return true;
        }

        /// <summary>
        /// Writes a RAS_LINKS into the buffer: one link for a WAN adapter, whose local address is
        /// the adapter's MAC and whose IPv4 stands where Adapters reads it for this OS version.
        /// </summary>
        public static bool GetRasLinks(IntPtr hOpen, IntPtr hAdapter, IntPtr pLinks)
        {
            int index = hAdapter.ToInt32() - 1;
            if (index < 0 || index >= bound.Length || !IsWan(bound[index]))
                return false;

            var links = new RAS_LINKS();
            links.RasLinks = new RAS_LINK_INFO[256];
            for (int j = 0; j < links.RasLinks.Length; j++)
            {
                links.RasLinks[j].LocalAddress = new byte[6];
                links.RasLinks[j].ProtocolBuffer = new byte[600];
            }
            links.nNumberOfLinks = 1;
            byte[] mac = bound[index].GetPhysicalAddress().GetAddressBytes();
            Array.Copy(mac, links.RasLinks[0].LocalAddress, Math.Min(mac.Length, 6));
            foreach (UnicastIPAddressInformation address in bound[index].GetIPProperties().UnicastAddresses)
            {
                if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    int major = OSVERSIONINFO.GetVersion().dwMajorVersion;
                    int at = major == 4 ? 4 : major < 6 ? 8 : 584;
                    Array.Copy(address.Address.GetAddressBytes(), 0, links.RasLinks[0].ProtocolBuffer, at, 4);
                    break;
                }
            }
            Marshal.StructureToPtr(links, pLinks, false);
            return true;
        }

        private static bool IsWan(NetworkInterface ni)
        {
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Ppp)
                return true;
            return ni.NetworkInterfaceType != NetworkInterfaceType.Loopback && Array.TrueForAll(ni.GetPhysicalAddress().GetAddressBytes(), b => b == 0);
        }
    }
}
