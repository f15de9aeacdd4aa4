/*
 * Changes and queries the addressing of Windows network adapters. The hotspot adapter is found by
 * comparing each NetworkInterface.Id with the GUID from IxledorNOWService.GetHotspotNIC. The netsh
 * methods then give that adapter a static address or return it to DHCP, while SetIPViaWMI does the
 * same through WMI for an adapter picked by description. SetupIPScheme makes IpChooser choose a
 * fresh address, which IpChooser caches, so setHotspotStaticIp, called next, applies that same
 * address; TeardownIPScheme returns the adapter to DHCP. The remaining helpers look up names,
 * gateways, DNS servers and local addresses, convert between dotted strings and IpChooser's 32-bit
 * form, and ask the routing table which adapter reaches a destination.
 */
using System;
using System.Management;
using System.Net;

using log4net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using ErrorNumber;
using Ixledor;
using Analytics;
using System.Runtime.InteropServices;

namespace FenteLix {
    public class IpServices {
        protected static readonly ILog log = LogManager.GetLogger(typeof(IpServices));

        #region old version
        /// <summary>
        /// Returns false after reporting when the hotspot GUID is unknown, no usable address exists
        /// or no adapter carries that GUID. It returns true once both netsh commands have run;
        /// their output is only logged. Any exception is logged and yields false.
        /// </summary>
        public static bool setHotspotStaticIp() {
            bool result = false;
            try {
                string ixledorNICGUID = IxledorNOWService.GetHotspotNIC();
                if (string.IsNullOrEmpty(ixledorNICGUID)) {
                    Reporting.logCrashWithFullLog(0xCF00100Au);
                    Reporting.logCrashWithFullLog("Cannot set Hostspot IP to static because Hotspot NIC guid was not established yet.");
                    return false;
                }

            
                // Uses IpChooser's cached address when one exists, so the address chosen by
                // SetupIPScheme's recheck is the one applied.
                string ip = IpChooser.GetUseableIp();
                if (string.IsNullOrEmpty(ip)) {
                    Reporting.logCrashWithFullLog(0xCF005003u);
                    Reporting.logCrashWithFullLog(ErrorMessages.GLITCH_ERR_NO_NIC);
                    return false;
                }

                string interfaceName = string.Empty;
                // If several adapters match, the last one's name wins. The netsh commands are
                // built from this name, not from the GUID.
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (StringHelper.isSameGuid(ixledorNICGUID, ni.Id)) {
                        interfaceName = ni.Name;
                    }
                }

                if (string.IsNullOrEmpty(interfaceName)) {
                    Reporting.logCrashWithFullLog(0xCF005004u);
                    Reporting.logCrashWithFullLog("Cannot set Hostspot IP to static because Hotspot NIC was not found.");
                    return false;
                }


                string maskIp = "255.0.0.0";

                IPAddress ipObject = IPAddress.Parse(ip);
                IPAddress netmask = IPAddress.Parse(maskIp);
                byte[] ipBytes = ipObject.GetAddressBytes();
                byte[] maskBytes = netmask.GetAddressBytes();

                byte[] broadcastBytes = new byte[ipBytes.Length];
                for (int i = 0; i < ipBytes.Length; i++) {
                    broadcastBytes[i] = (byte)(ipBytes[i] | ~maskBytes[i]);
                }

                broadcastBytes[broadcastBytes.Length - 1] = (byte)(broadcastBytes[broadcastBytes.Length - 1] - 1);
                IPAddress broadcast = new IPAddress(broadcastBytes);

                string netshCmd;
                if (BuildProps.IsXP()) {
                    netshCmd = @"netsh interface ip set address """ + interfaceName + @""" static " + ip + " " + maskIp;
                } else {
                    netshCmd = @"netsh interface ip set address """ + interfaceName + @""" static " + ip + " " + maskIp;
                }

                log.Debug(netshCmd);
                string stdOut;
                SystemCommands.RunSystemCommandExitWait(netshCmd, out stdOut);
                log.Debug(stdOut);

                string netshCmd2;
                if (BuildProps.IsXP()) {
                    // The adapter's own address becomes its primary DNS server.
                    netshCmd2 = @"netsh interface ip set dnsservers """ + interfaceName + @""" static " + ip + @" primary";
                } else if (BuildProps.IsVista()) {
                    netshCmd2 = @"netsh interface ip set dnsservers """ + interfaceName + @""" static " + ip + @" primary";
                } else {
                    netshCmd2 = @"netsh interface ip set dnsservers """ + interfaceName + @""" static " + ip + @" primary";
                }

                log.Debug(netshCmd2);
                string stdOut2;
                SystemCommands.RunSystemCommandExitWait(netshCmd2, out stdOut2);
                log.Debug(stdOut2);
                result = true;


            } catch (Exception ex) {
                log.Error(ErrorMessages.GLITCH_ERR_SET_HOTSPOT_IP, ex);
                return false;
            }
            return result;
        }

        /// <summary>
        /// Switches the hotspot adapter back to DHCP through netsh. The address argument is only
        /// parsed. An address that cannot be parsed throws and yields false.
        /// </summary>
        public static bool removeStaticIp(string ipToRemove) {
            bool result = false;
            try {
                string ixledorNICGUID = IxledorNOWService.GetHotspotNIC();
                if (string.IsNullOrEmpty(ixledorNICGUID)) {
                    Reporting.logCrashWithFullLog(0xCF00100Au);
                    Reporting.logCrashWithFullLog("Cannot set Hostspot IP to static because Hotspot NIC guid was not established yet.");
                    return false;
                }


                string interfaceName = string.Empty;
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (StringHelper.isSameGuid(ixledorNICGUID, ni.Id)) {
                        interfaceName = ni.Name;
                    }
                }

                if (string.IsNullOrEmpty(interfaceName)) {
                    Reporting.logCrashWithFullLog(0xCF005004u);
                    Reporting.logCrashWithFullLog("Cannot set Hostspot IP to static because Hotspot NIC was not found.");
                    return false;
                }


                string maskIp = "255.0.0.0";

                IPAddress ipObject = IPAddress.Parse(ipToRemove);
                IPAddress netmask = IPAddress.Parse(maskIp);
                byte[] ipBytes = ipObject.GetAddressBytes();
                byte[] maskBytes = netmask.GetAddressBytes();

                byte[] broadcastBytes = new byte[ipBytes.Length];
                for (int i = 0; i < ipBytes.Length; i++) {
                    broadcastBytes[i] = (byte)(ipBytes[i] | ~maskBytes[i]);
                }

                broadcastBytes[broadcastBytes.Length - 1] = (byte)(broadcastBytes[broadcastBytes.Length - 1] - 1);
                IPAddress broadcast = new IPAddress(broadcastBytes);

                string netshCmd;
                if (BuildProps.IsXP()) {
                        // Only the address goes back to DHCP here; unlike setHotspotDynamicIp, the
                        // DNS setting is left as it is.
                        netshCmd = @"netsh interface ip set address """ + interfaceName + @""" dhcp";

                } else {
                        netshCmd = @"netsh interface ip set address """ + interfaceName + @""" dhcp";
                }

                log.Debug(netshCmd);
                string stdOut;
                SystemCommands.RunSystemCommandExitWait(netshCmd, out stdOut);
                log.Debug(stdOut);
                result = true;
            } catch (Exception ex) {
                log.Error(ErrorMessages.GLITCH_ERR_SET_HOTSPOT_IP, ex);
                return false;
            }
            return result;

        }

        /// <summary>
        /// Applies settings to the first Win32_NetworkAdapterConfiguration instance whose
        /// Description equals nicName, then stops. IpAddresses and DnsSearchOrder are
        /// comma-separated lists. A single subnet mask and a single gateway are passed, the gateway
        /// with metric 1.
        /// </summary>
        public static void SetIPViaWMI(string nicName, string IpAddresses, string SubnetMask, string Gateway, string DnsSearchOrder) {
            ManagementClass objMC = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection objMOC = objMC.GetInstances();
            foreach (ManagementObject objMO in objMOC) {
                try {
                    // An instance whose Description is null throws here; the catch below logs it,
                    // and the loop goes on with the next instance.
                    if (objMO["Description"].Equals(nicName)) {
                        ManagementBaseObject setDNS = objMO.GetMethodParameters("SetDNSServerSearchOrder");
                        ManagementBaseObject setNetworkOptions = objMO.GetMethodParameters("EnableStatic");
                        ManagementBaseObject setGateway = objMO.GetMethodParameters("SetGateways");

                        // With no address given, the adapter is put on DHCP with its DNS list
                        // cleared, and the static calls below are skipped.
                        if (String.IsNullOrEmpty(IpAddresses)) {
                            setDNS["DNSServerSearchOrder"] = null;
                            objMO.InvokeMethod("EnableDHCP", null, null);
                            objMO.InvokeMethod("SetDNSServerSearchOrder", setDNS, null);
                            break;

                        }
                        // All parameters are filled before any method is invoked, so a null
                        // DnsSearchOrder throws at Split and nothing on the adapter is changed.
                        setGateway["DefaultIPGateway"] = new string[] { Gateway };
                        setGateway["GatewayCostMetric"] = new int[] { 1 };


                        setNetworkOptions["IPAddress"] = IpAddresses.Split(',');
                        setNetworkOptions["SubnetMask"] = new string[] { SubnetMask };


                        setDNS["DNSServerSearchOrder"] = DnsSearchOrder.Split(',');

                        objMO.InvokeMethod("EnableStatic", setNetworkOptions, null);
                        objMO.InvokeMethod("SetGateways", setGateway, null);
                        objMO.InvokeMethod("SetDNSServerSearchOrder", setDNS, null);


                        break;
                    }
                } catch (Exception ex) {
                    log.Error(ErrorMessages.GLITCH_ERR_SET_HOTSPOT_IP, ex);
                }
            }
        }

        /// <summary>
        /// Puts both the address and the DNS servers of the hotspot adapter back on DHCP. When no
        /// adapter matches the GUID, it returns quietly. Exceptions are logged, not thrown, so
        /// callers get no signal of failure.
        /// </summary>
        public static void setHotspotDynamicIp() {
            try {
                string ixledorNICGUID = IxledorNOWService.GetHotspotNIC();
                string interfaceName = string.Empty;
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (StringHelper.isSameGuid(ixledorNICGUID, ni.Id)) {
                        interfaceName = ni.Name;
                    }
                }


                if (string.IsNullOrEmpty(interfaceName))
                    return;

                string netshCmd;
                if (BuildProps.IsXP()) {
                    netshCmd = @"netsh interface ip set address """ + interfaceName + @""" dhcp";//Obtain an IP address automatically
                } else {
                    netshCmd = @"netsh interface ip set address """ + interfaceName + @""" dhcp";//Obtain an IP address automatically
                }

                log.Debug(netshCmd);
                string stdOut;
                SystemCommands.RunSystemCommandExitWait(netshCmd, out stdOut);
                log.Debug(stdOut);

                string netshCmd2;
                if (BuildProps.IsXP())
                    netshCmd2 = @"netsh interface ip set dnsservers """ + interfaceName + @""" dhcp";//dns dhcp
                else if (BuildProps.IsVista())
                    netshCmd2 = @"netsh interface ip set dnsservers """ + interfaceName + @""" dhcp";//dns dhcp
                else
                    netshCmd2 = @"netsh interface ip set dnsservers """ + interfaceName + @""" dhcp";//dns dhcp


                log.Debug(netshCmd2);
                string stdOut2;
                SystemCommands.RunSystemCommandExitWait(netshCmd2, out stdOut2);
                log.Debug(stdOut2);
            } catch (Exception ex) {
                log.Error(ErrorMessages.GLITCH_ERR_SET_HOTSPOT_IP, ex);
            }
        }
        #endregion

        #region new version

        /// <summary>
        /// Returns the first IPv4 DNS server of a non-hotspot adapter whose MAC matches
        /// inetInterfaceMac. Failing that, it returns the answer of
        /// NetworkListManager.getInterfaceDnsIp.
        /// </summary>
        public static string getDnsIpForInternetInterface(string inetInterfaceMac) {
            string ixledorNICGUID = IxledorNOWService.GetHotspotNIC();
            log.Debug("Looking for DNS settings for mac: " + inetInterfaceMac);
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                if (StringHelper.isSameGuid(ni.Id, ixledorNICGUID))
                    continue;
                else log.Debug("Checking guid: " + ni.Name);

                byte[] macBytes = ni.GetPhysicalAddress().GetAddressBytes();

                if (macBytes.Length == 6) {
                    // Twelve upper-case hex digits with no separators, e.g. bytes
                    // 00-1A-2B-3C-4D-5E give 001A2B3C4D5E. Equals below is case-sensitive, so the
                    // caller's MAC must be in this form to match.
                    string tmpMac = String.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}", macBytes[0], macBytes[1], macBytes[2], macBytes[3], macBytes[4], macBytes[5]);
                    log.Debug("Mac not null" + tmpMac);

                    if (tmpMac.Equals(inetInterfaceMac)) {
                        // If the matching adapter has no IPv4 DNS server, the scan continues with
                        // the remaining adapters before the fallback.
                        foreach (IPAddress dns in ni.GetIPProperties().DnsAddresses) {
                            log.Debug("Adding existing DNS server : " + dns.ToString());
                            if (dns.AddressFamily == AddressFamily.InterNetwork) {
                                return dns.ToString();
                            }
                        }
                    }

                }
            }
            log.Debug("Got no good info from NetworkInterface. Trying NetworkListManager.");
            return NetworkListManager.getInterfaceDnsIp(inetInterfaceMac);
        }

        /// <summary>
        /// Description of the first adapter with that GUID, or null when none matches.
        /// </summary>
        public static string getDescForGuid(string guid) {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                if (StringHelper.isSameGuid(ni.Id, guid)) {
                    return ni.Description;
                }
            }
            return null;
        }


        /// <summary>
        /// Name of the first adapter with that GUID, or null when none matches.
        /// </summary>
        public static string getNameForGuid(string guid) {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                if (StringHelper.isSameGuid(ni.Id, guid)) {
                    return ni.Name;
                }
            }
            return null;
        }


        /// <summary>
        /// Prefers a real IPv4 gateway that lies in the subnet of one of the adapter's IPv4
        /// addresses. Without one, it builds the first host address of that adapter's first IPv4
        /// network. It returns null when no adapter with the GUID has an IPv4 address.
        /// </summary>
        public static string getGatewayIpForGuid(string guid) {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                if (StringHelper.isSameGuid(ni.Id, guid)) {
                    log.Debug("getGatewayIpForGuid Found Interface: " + ni.Name);
                    byte[] macBytes = ni.GetPhysicalAddress().GetAddressBytes();
                    log.Debug("getGatewayIpForGuid mac length " + macBytes.Length);

                    foreach (GatewayIPAddressInformation gwIp in ni.GetIPProperties().GatewayAddresses) {
                        log.Debug("getGatewayIpForGuid: found gw " + gwIp.Address.ToString());
                        if (gwIp.Address.AddressFamily == AddressFamily.InterNetwork && gwIp.Address.ToString() != "0.0.0.0") {
                            //we already got a gateway, let's just find a corresponding unicast ip address
                            foreach (UnicastIPAddressInformation unicastAddr in ni.GetIPProperties().UnicastAddresses) {
                                // An address whose mask is null throws on IPv4Mask.ToString, and
                                // the empty catch skips it.
                                try {
                                    if (unicastAddr.Address.AddressFamily == AddressFamily.InterNetwork) {
                                        ulong gw = IpServices.IpStringToUlong(unicastAddr.IPv4Mask.ToString()) & IpServices.IpStringToUlong(gwIp.Address.ToString());
                                        ulong ip = IpServices.IpStringToUlong(unicastAddr.IPv4Mask.ToString()) & IpServices.IpStringToUlong(unicastAddr.Address.ToString());
                                        if (gw == ip) {
                                            return gwIp.Address.ToString();
                                        }
                                    }
                                } catch (Exception) { }
                            }
                        }
                    }

                    //we don't have a gateway specified, that's ok, we just set it up ourselves - CONNECTDRIVER-157
                    foreach (UnicastIPAddressInformation unicastAddr in ni.GetIPProperties().UnicastAddresses) {
                        try {
                            if (unicastAddr.Address.AddressFamily == AddressFamily.InterNetwork) {
                                uint subnet = IpServices.IpStringToUlong(unicastAddr.IPv4Mask.ToString()) & IpServices.IpStringToUlong(unicastAddr.Address.ToString());
                                string result = IpServices.UlongToIpString(subnet + 0x01000000u);
                                log.Debug("getGatewayIpForGuid: Adding artificial gw = " + result);                                

                                // Returns at the first IPv4 address, so only the first address's
                                // subnet is used.
                                return result;
                            }
                        } catch (Exception) { }
                    }
                }

            }
            log.Debug("getGatewayIpForGuid: No gw found.");
            return null;
        }

        /// <summary>
        /// Inverse of IpStringToUlong. GetBytes writes the value in machine byte order and
        /// IPAddress reads the bytes as network order, so values round-trip unchanged; on a
        /// little-endian machine 0x0105A8C0 gives 192.168.5.1.
        /// </summary>
        public static string UlongToIpString(uint ip) {
            IPAddress newIpAddress = new IPAddress(BitConverter.GetBytes(ip));
            return newIpAddress.ToString();
        }

        /// <summary>
        /// Reads the four network-order address bytes in machine order, so on a little-endian
        /// machine the first octet is the lowest byte. IpChooser's masks and the 0x01000000 step
        /// above depend on this layout. IPAddress.Parse throws FormatException for unparsable text,
        /// and for an IPv6 address only the first four bytes are read.
        /// </summary>
        public static uint IpStringToUlong(string ip) {
            IPAddress ipAddress = IPAddress.Parse(ip);
            byte[] ipBytes = ipAddress.GetAddressBytes();
            return BitConverter.ToUInt32(ipBytes, 0);
        }

        /// <summary>
        /// Returns false without reporting when the hotspot GUID is missing. GetUseableIp(true)
        /// rescans the adapters and caches a fresh address before setHotspotStaticIp reads it from
        /// the cache. The static address is applied only in ADHOC or OFF mode; in other modes the
        /// method returns true once the address is chosen. Exceptions are logged, reported and
        /// yield false.
        /// </summary>
        public static bool SetupIPScheme() {
            try {
                string ixledorNICGUID = IxledorNOWService.GetHotspotNIC();

                if (string.IsNullOrEmpty(ixledorNICGUID))
                    return false;

                IxledorState cs = IxledorNOWService.GetIxledorState();

                string ip = IpChooser.GetUseableIp(true);
                if (string.IsNullOrEmpty(ip)) {
                    Reporting.logCrashWithFullLog(0xCF005003u);
                    Reporting.logCrashWithFullLog(ErrorMessages.GLITCH_ERR_NO_NIC);
                    return false;
                }

                // The ADHOC test uses the state read above; the OFF test reads the state again.
                if (cs.data.currentAPMode.mode == IxledorAPMode.ADHOC || IxledorNOWService.GetIxledorState().data.currentAPMode.mode == IxledorAPMode.OFF) {
                    bool hotspotResult = IpServices.setHotspotStaticIp();

                    if (!hotspotResult) {
                        log.Debug("Setting up ip scheme has FAILED.");
                        return false;
                    }
                }
            } catch (Exception ex) {
                log.Error(ErrorMessages.GLITCH_ERR_NOT_READY_TO_SERVICE_NAT, ex);

                Reporting.logCrashWithFullLog(0xCF005000u);
                Reporting.logCrashWithFullLog("E4C0743");
                return false;
            }
            return true;
        }

        /// <summary>
        /// setHotspotDynamicIp logs its own exceptions, so failures inside it do not reach this
        /// catch.
        /// </summary>
        public static bool TeardownIPScheme() {
            try {
                setHotspotDynamicIp();
            } catch (Exception ex) {
                log.Error(ErrorMessages.GLITCH_ERR_NOT_READY_TO_SERVICE_NAT, ex);
                return false;
            }
            return true;
        }
        #endregion


        #region plugin-related code
        /// <summary>
        /// Takes a fresh snapshot of all adapters and passes it to the overload.
        /// </summary>
        internal static string GetLocalIp(string device) {
            return GetLocalIp(NetworkInterface.GetAllNetworkInterfaces(), device);
        }

        /// <summary>
        /// Returns the first IPv4 unicast address of an adapter whose Id matches device, or null.
        /// An adapter with no IPv4 address lets the search continue, and the array parameter lets
        /// one snapshot serve several lookups.
        /// </summary>
        internal static string GetLocalIp(NetworkInterface[] myAdapters, string device) {
            foreach (NetworkInterface ni in myAdapters) {
                if (StringHelper.isSameGuid(ni.Id, device)) {
                    foreach (UnicastIPAddressInformation unicastAddr in ni.GetIPProperties().UnicastAddresses) {
                        if (unicastAddr.Address.AddressFamily == AddressFamily.InterNetwork) {
                            return unicastAddr.Address.ToString();
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Asks the routing table, through GetBestInterface, which interface index reaches
        /// destination. It returns the Id of the adapter with that IPv4 index, or null. The
        /// IpStringToUlong value matches, on a little-endian machine, the network-order address
        /// that GetBestInterface expects.
        /// </summary>
        public static String GetBestIntefaceGuidForRoute(String destination) {

            uint ifIndex = 0;
            uint realDestination = IpStringToUlong(destination);

            GetBestInterface(realDestination, out ifIndex);

            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {


                IPInterfaceProperties props = ni.GetIPProperties();
                IPv4InterfaceProperties IPv4 = props.GetIPv4Properties();

                // The null check skips adapters that report no IPv4 properties.
                if (IPv4 != null && IPv4.Index == ifIndex) {
                    return ni.Id;
                }
            }
            return null;
        }

        /// <summary>
        /// Win32 IP Helper call that returns zero on success; SetLastError keeps the error code for
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetBestInterface(uint dwDestAddr, out uint pdwBestIfIndex);
        #endregion
    }


}
