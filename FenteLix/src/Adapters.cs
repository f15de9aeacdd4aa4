/*
 * Builds the list of network adapters the program works with, and starts or stops NAT. It asks a
 * packet filter driver, through Ndisapi, for the adapters bound to TCP/IP, then matches each one
 * against the System.Net NetworkInterface list to fill in speed, status and sometimes name and
 * GUID. Each dialer plugin then adds, updates or removes entries by GUID. WAN adapters become one
 * entry per RAS link, and the link's IPv4 address is read from a byte offset in its protocol
 * buffer that depends on the OS major version. The two lookups at the end open the same driver,
 * find the WAN link whose MAC matches, and return either its IP or the first IPv4 DNS server of
 * the interface holding that IP.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Ixledor;
using Ixledor.Plugin;
using log4net;
using Microsoft.Win32;
using NdisapiSpace;
using Win32APISPace;
using WinPkLib;
using System.Management;
using System.Diagnostics;

namespace FenteLix
{
    /// <summary>
    /// Provides methods for obtaining all the network adapters available.
    /// </summary>
    internal sealed partial class Adapters
    {
        /// <summary>
        /// One log4net logger shared by every static and instance method here; each message carries
        /// the name of the method that wrote it.
        /// </summary>
        protected static readonly ILog logger = LogManager.GetLogger(typeof(Adapters));

        /// <summary>
        /// Takes the merged list from GetEnabledAdapters, removes the private virtual adapter, logs
        /// what is left and returns it as an array. If the removal step throws, the unfiltered list
        /// is returned.
        /// </summary>
        public static IxledorNOWInterfaceData[] GetAdapters()
        {
            List<IxledorNOWInterfaceData> res = GetEnabledAdapters();

            try
            {
                // The private virtual adapter is only looked for on Windows 7 or later; on older
                // systems the list is returned as built.
                if (BuildProps.IsAtLeastWin7())
                {
                    string vadapterGuid = Misc.GetThePrivateVAdapterGuid();
                    // GUIDs are compared case-insensitively and only the first match is removed.
                    // The break right after Remove is needed because changing a List while
                    // enumerating it makes the next MoveNext throw.
                    foreach (IxledorNOWInterfaceData i in res)
                    {
                        if (System.String.Equals(i.Guid, vadapterGuid, StringComparison.OrdinalIgnoreCase))
                        {
                            res.Remove(i);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception here, including one from the GUID lookup, leaves res unchanged, so
                // the caller still gets every enabled adapter.
                logger.Error("Adapters.GetAdapters(): Exception while removing ELWC WiFi adapter.", e);
            }

            // Diagnostic dump of each returned adapter; the dialer plugin name only appears for
            // entries that a plugin claimed during the merge in GetEnabledAdapters.
            logger.Info(" ");
            logger.Info("GetAdapters returning the following network adapters:");
            foreach (IxledorNOWInterfaceData d in res)
            {
                logger.Info("Name: " + d.Name);
                logger.Info("Guid: " + d.Guid);
                logger.Info("Mac: " + d.Mac);
                logger.Info("Ip: " + d.Ip);
                logger.Info("Type: " + d.Type);
                logger.Info("Speed: " + d.Speed);
                if (d.dialerPlugin != null)
                    logger.Info("DialerPluginName: " + d.dialerPlugin.Name);
            }
            logger.Info(" ");

            // An empty list gives an empty array, not null.
            return res.ToArray();
        }

        /// <summary>
        /// Works in two phases. First it reads every driver-bound adapter into wrapIds, then it
        /// lets each dialer plugin merge its own adapters. Each phase has its own try/catch, so a
        /// driver failure still lets plugin adapters through. The result may be empty but is never
        /// null.
        /// </summary>
        public static List<IxledorNOWInterfaceData> GetEnabledAdapters()
        {
            // Starts as an empty array so that, if GetAllNetworkInterfaces throws, every later
            // matching loop runs zero times. Entries then keep Speed -1 and the driver-derived
            // name, GUID and IP.
            NetworkInterface[] interfaces = new NetworkInterface[0];
            try
            {
                logger.Debug("GetAllNetworkInterfaces() starting");
                interfaces = NetworkInterface.GetAllNetworkInterfaces();
                logger.Debug("GetAllNetworkInterfaces() returned something");
            }
            catch (Exception) { /* empty */ }

            List<IxledorNOWInterfaceData> wrapIds = new List<IxledorNOWInterfaceData>();
            try
            {
                // The platform id and major version decide how adapter names are converted and
                // where a RAS link's IP sits in its protocol buffer.
                OSVERSIONINFO osinfo = OSVERSIONINFO.GetVersion();
                // These two driver queries run before the driver is opened; their return values
                // are not used here.
                Ndisapi.GetMTUDecrement();
                Ndisapi.GetAdaptersStartupMode();
                // The handle opened here is closed at the end of the driver phase, after the
                // bound-adapter loop has finished.
                IntPtr hOpen = Ndisapi.OpenFilterDriver(driverPath);
                TCP_AdapterList tcpList = new TCP_AdapterList();
                // The GCHandle on tcpList is released together with the driver handle after the
                // loop.
                GCHandle gcPtcpList = GCHandle.Alloc(tcpList);
                if (Ndisapi.IsDriverLoaded(hOpen))
                {
                    // Fills tcpList by ref with parallel per-adapter arrays: names, handles, media
                    // and current MAC addresses, all indexed by i.
                    if (Ndisapi.GetTcpipBoundAdaptersInfo(hOpen, ref tcpList))
                    {
                        logger.Debug("Adapters.GetEnabledAdapters(): finding adapter count=" + tcpList.m_nAdapterCount);
                        // At most 32 adapters are read. A larger count is logged as fatal, but
                        // processing continues with the first 32.
                        if (tcpList.m_nAdapterCount >= 32)
                        {
                            logger.Fatal("Adapters.GetEnabledAdapters(): count exceed the limit");
                        }
                        // Both bounds are checked, so a driver-reported count above 32 cannot
                        // index past the fixed-size arrays.
                        for (int i = 0; i < (int)tcpList.m_nAdapterCount && i < 32; i++)
                        {
                            try
                            {
                                // Names sit in fixed 256-byte slots, so adapter i starts at byte
                                // i*256; adapter 2, for example, starts at byte 512. The slot is
                                // decoded with the system default code page and keeps its trailing
                                // NULs until ProcessName cuts them off.
                                string rawName = Encoding.Default.GetString(tcpList.m_szAdapterNameList, i * 256, 256);
                                // A separate readable name is produced by Ndisapi from the same
                                // slot, using the platform id and major version.
                                string name = Ndisapi.ConvertAdapterName(tcpList.m_szAdapterNameList, i * 256, (uint)osinfo.dwPlatformId, (uint)osinfo.dwMajorVersion);

                                // The adapter mode is queried for this adapter's handle before the
                                // medium is checked.
                                ADAPTER_MODE mode = new ADAPTER_MODE();
                                mode.hAdapterHandle = tcpList.m_nAdapterHandle[i];
                                Ndisapi.GetAdapterMode(hOpen, ref mode);

                                // guid is the raw name up to its first NUL character; the
                                // last-backslash trim below turns it into the bare GUID text.
                                string guid = ProcessName(rawName);

                                // WAN-medium adapters are expanded through their RAS links, one
                                // entry per link; every other medium takes the single-entry branch
                                // below.
                                if (tcpList.m_nAdapterMediumList[i] == (uint)NDIS_MEDIUM.NdisMediumWan)
                                {
                                    /*
                                     * These are all PPP connections
                                     */
                                    IntPtr phRasLinks = IntPtr.Zero;
                                    try
                                    {
                                        // The unmanaged buffer is sized to RAS_LINKS and freed in
                                        // the finally block. This happens even when GetRasLinks
                                        // fails or throws, and FreeHGlobal does nothing when the
                                        // pointer is still IntPtr.Zero.
                                        phRasLinks = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RAS_LINKS)));
                                        if (Ndisapi.GetRasLinks(hOpen, tcpList.m_nAdapterHandle[i], phRasLinks))
                                        {
                                            // Copies the unmanaged buffer into a managed RAS_LINKS
                                            // so the link array can be read with ordinary
                                            // indexing.
                                            RAS_LINKS rasLinks = (RAS_LINKS)Marshal.PtrToStructure(phRasLinks, typeof(RAS_LINKS));
                                            logger.Debug("Adapters.GetEnabledAdapters(): Found RasLinks, count=" + rasLinks.nNumberOfLinks);
                                            // The link loop stops at 256 whatever count the driver
                                            // reports; a count at or above that is only logged.
                                            if (rasLinks.nNumberOfLinks >= 256)
                                            {
                                                logger.Fatal("Adapters.GetEnabledAdapters(): RAS count exceed the limit");
                                            }

                                            for (int j = 0; j < (int)rasLinks.nNumberOfLinks && j < 256; j++)
                                            {
                                                IxledorNOWInterfaceData d;
                                                string localIp = null;
                                                if (osinfo.dwMajorVersion == 4) /* window98 */
                                                {
                                                    localIp = String.Format("{0}.{1}.{2}.{3}",
                                                        rasLinks.RasLinks[j].ProtocolBuffer[4], /* ==4, ==LSB,  */
                                                        rasLinks.RasLinks[j].ProtocolBuffer[5], /* ==5, MSB-1   */
                                                        rasLinks.RasLinks[j].ProtocolBuffer[6], /* ==6, MSB-2   */
                                                        rasLinks.RasLinks[j].ProtocolBuffer[7]);/* ==7, MSB==MSB */
                                                }
                                                else if (osinfo.dwMajorVersion < 6) /* windows 2000, XP, 2003 */
                                                {
                                                    localIp = String.Format("{0}.{1}.{2}.{3}",
                                                        rasLinks.RasLinks[j].ProtocolBuffer[8], /* ==8, ==LSB,  */
                                                        rasLinks.RasLinks[j].ProtocolBuffer[9], /* ==9, MSB-1   */
                                                        rasLinks.RasLinks[j].ProtocolBuffer[10], /* ==10, MSB-2  */
                                                        rasLinks.RasLinks[j].ProtocolBuffer[11]);/* ==11, MSB==MSB  */
                                                }
                                                else /* win vista, win7, win8 */
                                                {
                                                    localIp = String.Format("{0}.{1}.{2}.{3}",
                                                        rasLinks.RasLinks[j].ProtocolBuffer[584], /* ==584, ==LSB,  */
                                                        rasLinks.RasLinks[j].ProtocolBuffer[585], /* ==585, MSB-1   */
                                                        rasLinks.RasLinks[j].ProtocolBuffer[586], /* ==586, MSB-2  */
                                                        rasLinks.RasLinks[j].ProtocolBuffer[587]);/* ==587, MSB==MSB  */
                                                }

                                                // Every link of the same adapter starts with the
                                                // same converted name and GUID; the interface match
                                                // below may replace both.
                                                d = new IxledorNOWInterfaceData();
                                                d.Name = name;
                                                // The driver names an adapter "\DEVICE\{GUID}": only
                                                // the text after the last '\' is kept.
                                                d.Guid = guid.Substring(guid.LastIndexOf("\\") + 1);
                                                // MAC is the first six bytes of the link's
                                                // LocalAddress as two-digit uppercase hex joined by
                                                // colons, for example "00:1A:2B:3C:4D:5E".
                                                d.Mac = String.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
                                                    rasLinks.RasLinks[j].LocalAddress[0],
                                                    rasLinks.RasLinks[j].LocalAddress[1],
                                                    rasLinks.RasLinks[j].LocalAddress[2],
                                                    rasLinks.RasLinks[j].LocalAddress[3],
                                                    rasLinks.RasLinks[j].LocalAddress[4],
                                                    rasLinks.RasLinks[j].LocalAddress[5]);
                                                d.Type = tcpList.m_nAdapterMediumList[i];
                                                d.Ip = localIp;
                                                // -1 marks the speed as unknown; it stays that way
                                                // unless an interface with this link's IP is found
                                                // below.
                                                d.Speed = -1;

                                                // Finds the first interface that has a unicast
                                                // address equal to localIp. The inner break ends the
                                                // address loop, and found ends the interface loop.
                                                foreach (NetworkInterface n in interfaces)
                                                {
                                                    bool found = false;
                                                    foreach (UnicastIPAddressInformation a in n.GetIPProperties().UnicastAddresses)
                                                    {
                                                        // This is a plain string comparison, so only an IPv4
                                                        // address whose dotted-decimal text matches exactly
                                                        // can hit; IPv6 addresses never match.
                                                        if (a.Address.ToString().Equals(localIp))
                                                        {
                                                            /* try to obtain the GUID if possible */
                                                            try
                                                            {
                                                                /* attempt new Guid to ensure it's a GUID */
                                                                Guid attemptGuidName = new Guid(n.Name);
                                                                // Reached only when n.Name parsed as a GUID. In that
                                                                // case the description is used as the readable name,
                                                                // because the Guid constructor throws for non-GUID
                                                                // text and the catch keeps n.Name.
                                                                d.Name = n.Description;
                                                            }
                                                            catch (Exception)
                                                            {
                                                                d.Name = n.Name; /* not in a GUID, just use as is */
                                                            }
                                                            // The interface Id replaces the GUID taken from the
                                                            // driver name, so plugin GUID matching later sees
                                                            // the System.Net id.
                                                            d.Guid = n.Id;
                                                            // NetworkInterface.Speed is in bits per second and
                                                            // is divided by 1024. A 100,000,000 bps link, for
                                                            // example, is stored as 97656.25.
                                                            d.Speed = (double)n.Speed / 1024;
                                                            // hasInternet reflects only whether the interface's
                                                            // operational status is Up; no connectivity test is
                                                            // made.
                                                            if (n.OperationalStatus == OperationalStatus.Up)
                                                            {
                                                                d.hasInternet = true;
                                                            }
                                                            else
                                                            {
                                                                d.hasInternet = false;
                                                            }
                                                            found = true;
                                                            break;
                                                        }
                                                    }
                                                    if (found)
                                                        break;
                                                }
                                                // Every driver entry is flagged to warn when there
                                                // is no internet and marked ENABLED, whether or not
                                                // an interface matched.
                                                d.WarnNoInternet = true;
                                                d.State = InterfaceState.ENABLED;
                                                wrapIds.Add(d);
                                            }
                                        }
                                        else
                                        {
                                            // When the RAS link query fails, this WAN adapter
                                            // contributes no entries.
                                            logger.Error("could not get raslinks info ");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // An exception while reading links stops only this
                                        // adapter; the outer loop moves on to the next slot.
                                        logger.Error("Adapters.GetEnabledAdapters(): exception while reading RAS links: ", ex);
                                    }
                                    finally
                                    {
                                        // Runs on every path out of the WAN branch, so the RAS
                                        // buffer is released once per WAN adapter.
                                        Marshal.FreeHGlobal(phRasLinks);
                                    }
                                }
                                else
                                {
                                    // Non-WAN adapters give exactly one entry, with the MAC taken
                                    // from the driver's current-address table instead of RAS
                                    // links.
                                    try
                                    {
                                        IxledorNOWInterfaceData d = new IxledorNOWInterfaceData();
                                        d.Name = name;
                                        // Same last-backslash trim as the WAN path. A name with no
                                        // backslash is kept whole, because LastIndexOf returns -1
                                        // and Substring(0) is taken.
                                        d.Guid = guid.Substring(guid.LastIndexOf("\\") + 1);
                                        // Current addresses are packed as six bytes per adapter,
                                        // so adapter i uses bytes i*6 to i*6+5; adapter 3, for
                                        // example, reads bytes 18..23.
                                        d.Mac = String.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
                                            tcpList.m_czCurrentAddress[i * 6],
                                            tcpList.m_czCurrentAddress[i * 6 + 1],
                                            tcpList.m_czCurrentAddress[i * 6 + 2],
                                            tcpList.m_czCurrentAddress[i * 6 + 3],
                                            tcpList.m_czCurrentAddress[i * 6 + 4],
                                            tcpList.m_czCurrentAddress[i * 6 + 5]);
                                        d.Type = tcpList.m_nAdapterMediumList[i];
                                        // The IP comes from IpServices, looked up by GUID among
                                        // the interfaces read at the start.
                                        d.Ip = IpServices.GetLocalIp(interfaces, d.Guid);
                                        d.Speed = -1;

                                        // Matches by IP only to get speed and Up status; unlike
                                        // the WAN path, the name and GUID keep their driver
                                        // values. When d.Ip is null, Equals never succeeds and
                                        // nothing matches.
                                        foreach (NetworkInterface n in interfaces)
                                        {
                                            bool found = false;
                                            foreach (UnicastIPAddressInformation a in n.GetIPProperties().UnicastAddresses)
                                            {
                                                if (a.Address.ToString().Equals(d.Ip))
                                                {
                                                    d.Speed = (double)n.Speed / 1024;
                                                    if (n.OperationalStatus == OperationalStatus.Up)
                                                    {
                                                        d.hasInternet = true;
                                                    }
                                                    else
                                                    {
                                                        d.hasInternet = false;
                                                    }
                                                    found = true;
                                                    break;
                                                }
                                            }
                                            if (found)
                                                break;
                                        }
                                        d.WarnNoInternet = true;
                                        d.State = InterfaceState.ENABLED;
                                        wrapIds.Add(d);
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.Error("Adapters.GetEnabledAdapters(): exception while reading adapter: ", ex);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The per-slot catch keeps one unreadable adapter from ending the
                                // loop over the rest.
                                logger.Error("inner try/catch:", ex);
                            }
                        }
                    }
                    else
                    {
                        // When the bound-adapter query fails, no driver entries are added, but the
                        // handle is still closed below.
                        logger.Error("GetTcpipBoundAdaptersInfo() failed ");
                    }
                }
                else
                {
                    // With the driver not loaded, wrapIds stays empty until the plugin phase.
                    logger.Error("driver is not loaded ");
                }
                // Closes the driver and frees the pinned list only after all slots have been read.
                Ndisapi.CloseFilterDriver(hOpen);
                gcPtcpList.Free();
            }
            catch (Exception ex) /* outer try/catch */
            {
                // Any failure in the driver phase abandons it, but the plugin merge still runs on
                // whatever entries were already collected.
                logger.Error("exception while checking for enabled WinPk(rasner/driver2) adapters: ", ex);
            }

            // go over the plugins' includeGuids and remove duplications
            // also add any network interfaces that may have been missed by win32 api
            try
            {
                // Plugin phase: each available dialer plugin reports its adapters, which are
                // merged into wrapIds by GUID.
                foreach (AvailablePlugin ai in Plugins.GetInstance().AvailableDialerPlugins)
                {
                    try
                    {
                        logger.Debug("plugin " + ai.Instance.Name + " exists and is enabled");
                        /* Plugin System */
                        foreach (PluggableAdapter pad in ((IDialerPlugin)ai.Instance).GetAdapters())
                        {
                            // dupe becomes true if any existing entry has the plugin adapter's
                            // GUID; in that case no new entry is created.
                            bool dupe = false;

                            // Walks a ToArray snapshot because entries may be removed from wrapIds
                            // inside this loop. Removing from the list being enumerated would make
                            // the enumerator throw.
                            foreach (IxledorNOWInterfaceData item in wrapIds.ToArray())
                            {
                                // On a GUID match, plugin values override the entry only when
                                // non-empty or non-negative. hasInternet can only be raised to
                                // true, while WarnNoInternet is always overwritten.
                                if (System.String.Equals(item.Guid, pad.GUID, StringComparison.OrdinalIgnoreCase))
                                {
                                    dupe = true;
                                    
                                    if (!String.IsNullOrEmpty(pad.Name))
                                        item.Name = pad.Name;
                                    if (!String.IsNullOrEmpty(pad.Ip))
                                        item.Ip = pad.Ip;
                                    if (!String.IsNullOrEmpty(pad.Mac))
                                        item.Mac = pad.Mac;
                                    if (pad.Medium >= 0)
                                        item.Type = (uint)pad.Medium;
                                    if (pad.Speed >= 0)
                                        item.Speed = (uint)pad.Speed;
                                    if (pad.hasInternet)
                                        item.hasInternet = pad.hasInternet;
                                    item.WarnNoInternet = pad.WarnNoInternet;

                                    // The entry is claimed by this plugin and gets a new settings
                                    // collection. If several plugins match the same GUID, each
                                    // appends a collection and the last one's dialerPlugin
                                    // remains.
                                    item.dialerPlugin = pad.dialerInterface;
                                    PluginSettingCollection collection = new PluginSettingCollection(item.dialerPlugin);
                                    foreach (PluginSetting setting in pad.settings)
                                    {
                                        collection.settings.Add(setting.Name, setting);
                                    }
                                    item.settings.Add(collection);
                                }
                                else
                                {
                                    try
                                    {
                                        // Any other entry whose GUID the plugin lists in
                                        // overriddenGuids is removed. A null overriddenGuids
                                        // throws in foreach and is swallowed by the empty catch.
                                        foreach (string include in pad.overriddenGuids)
                                        {
                                            if (System.String.Equals(item.Guid, include, StringComparison.OrdinalIgnoreCase))
                                            {
                                                logger.Debug("GetEnabledAdapters(): Removing: " + item.Name);
                                                // Removing from wrapIds does not disturb the outer
                                                // loop, which walks the snapshot; break stops
                                                // checking further includes for this entry.
                                                wrapIds.Remove(item);
                                                break;
                                            }
                                        }
                                    }
                                    catch (Exception) { /* do nothing */ }
                                }
                            }

                            // A plugin adapter with no matching GUID becomes a new entry; a
                            // negative Medium defaults its type to WAN.
                            if (!dupe)
                            {
                                IxledorNOWInterfaceData a = new IxledorNOWInterfaceData();
                                a.Name = pad.Name;
                                a.Guid = pad.GUID;
                                a.Ip = pad.Ip;
                                a.Mac = pad.Mac;
                                if (pad.Medium >= 0)
                                    a.Type = (uint)pad.Medium;
                                else
                                    a.Type = (uint)NDIS_MEDIUM.NdisMediumWan;
                                // When the plugin gives a negative Speed, Speed is left at the
                                // default of IxledorNOWInterfaceData.
                                if (pad.Speed >= 0)
                                    a.Speed = (uint)pad.Speed;
                                // New plugin entries take hasInternet and WarnNoInternet straight
                                // from the plugin, with no interface lookup.
                                a.hasInternet = pad.hasInternet;
                                a.WarnNoInternet = pad.WarnNoInternet;
                                a.dialerPlugin = pad.dialerInterface;
                                PluginSettingCollection collection = new PluginSettingCollection(a.dialerPlugin);
                                foreach (PluginSetting setting in pad.settings)
                                {
                                    collection.settings.Add(setting.Name, setting);
                                }
                                a.settings.Add(collection);
                                wrapIds.Add(a);
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        // A failing plugin loses its remaining adapters, but later plugins are
                        // still merged.
                        logger.Error("exception while checking for enabled plugin adapters: ", e);
                    }
                }
            }
            catch (Exception ee)
            {
                logger.Error("GetEnabledAdapters(): ", ee);
            }

            // Holds driver entries, updated or trimmed by plugins, followed by new plugin entries
            // in plugin order.
            return wrapIds;
        } // End of GetEnabled:Adapters

        /// <summary>
        /// Cuts a NUL-padded string at its first NUL: "eth0\0\0" becomes "eth0", and a string with
        /// no NUL is returned unchanged. A null name throws.
        /// </summary>
        public static string ProcessName(string name)
        {
            int idx = name.IndexOf((char)0);
            if (idx >= 0)
                return name.Substring(0, idx);
            return name;
        }

        /// <summary>
        /// Returns false without starting anything when no private adapter MAC is available.
        /// Otherwise it sets the server offset first, then starts the NAT service between the
        /// current internet adapter and the private adapter.
        /// </summary>
        public static bool StartNat()
        {
            try
            {
                logger.Debug("StartNat()");
                string privateAdapter = DriverLib.DriverLib.GetPrivateAdapterMac();
                if (String.IsNullOrEmpty(privateAdapter))
                {
                    return false;
                }

                // The service state supplies the internet adapter and its GUID passed to the NAT
                // service.
                IxledorState state = IxledorNOWService.GetIxledorState();
                logger.Debug("SetOffset(ServerOffset) =" + DualServer.DUALSERVER_OFFSET + ")");
                NAT.SetServerOffset(DualServer.DUALSERVER_OFFSET);
                logger.Debug("StartNatService(state.data.internet=" + state.data.internet + ", state.data.internetGuid=" + state.data.internetGuid + ", privateAdapter=" + privateAdapter + ")");
                NAT.StartNatService(state.data.internet, state.data.internetGuid, privateAdapter);
            }
            catch (Exception e)
            {
                // A start failure is logged and reported to the server as an exception code and a
                // message. The method then returns false instead of throwing.
                logger.Error("Adapters.StartNat()", e);
                //cannot start nat service. Let it continue
                Logger.ServerException(0xCF006002u);
                Logger.ServerMessage(ErrorNumbers.ErrorNumbers.NATCannotStartNatService);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops the NAT service, then flushes the firewall; if stopping throws, the flush is
        /// skipped and false is returned.
        /// </summary>
        public static bool StopNat()
        {
            try
            {
                NAT.StopNatService();
                NAT.FlushFirewall();
            }
            catch (Exception e)
            {
                logger.Error("Adapters.StopNat()", e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks through the driver's WAN adapters for a RAS link whose MAC string equals
        /// macAddress, and returns that link's IP. It returns null when no link matches, and also
        /// on a match when the major version is below 6, since localIp is only filled from version
        /// 6 on.
        /// </summary>
        private string IsPrivateAdapter(string macAddress)
        {
            logger.Debug("Adapters.IsPrivateAdapter()");
            try
            {
                OSVERSIONINFO osinfo = OSVERSIONINFO.GetVersion();
                Ndisapi.GetMTUDecrement();
                Ndisapi.GetAdaptersStartupMode();
                IntPtr hOpen = Ndisapi.OpenFilterDriver(driverPath);
                TCP_AdapterList tcpList = new TCP_AdapterList();
                GCHandle gcPtcpList = GCHandle.Alloc(tcpList);
                if (Ndisapi.IsDriverLoaded(hOpen))
                {
                    // The success flag of this query is not checked; the loop simply runs over
                    // whatever count tcpList holds.
                    Ndisapi.GetTcpipBoundAdaptersInfo(hOpen, ref tcpList);
                    for (int i = 0; i < (int)tcpList.m_nAdapterCount; i++)
                    {
                        IntPtr phRasLinks = IntPtr.Zero;
                        try
                        {
                            string name = Ndisapi.ConvertAdapterName(tcpList.m_szAdapterNameList, i * 256, (uint)osinfo.dwPlatformId, (uint)osinfo.dwMajorVersion);
                            logger.Debug(String.Format("found adapter {0:#} with name: {1:#}", i, name));

                            if (tcpList.m_nAdapterMediumList[i] == (uint)NDIS_MEDIUM.NdisMediumWan)
                            {
                                logger.Debug("adapter is wan ");
                                /*
                                 * These are all PPP connections
                                 */
                                phRasLinks = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RAS_LINKS)));
                                // The return value is not checked, so the buffer is read as
                                // returned by the call.
                                Ndisapi.GetRasLinks(hOpen, tcpList.m_nAdapterHandle[i], phRasLinks);
                                RAS_LINKS rasLinks = (RAS_LINKS)Marshal.PtrToStructure(phRasLinks, typeof(RAS_LINKS));
                                // This count goes to the console, not to the logger.
                                Console.WriteLine("Adapters.GetEnabledAdapters(): Found RasLinks, count=" + rasLinks.nNumberOfLinks);
                                for (int j = 0; j < (int)rasLinks.nNumberOfLinks; j++)
                                {
                                    // The MAC is built from the adapter's current address rather
                                    // than the link's LocalAddress, so every link of one adapter
                                    // yields the same MAC.
                                    string localMac = String.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
                                        tcpList.m_czCurrentAddress[i * 6],
                                        tcpList.m_czCurrentAddress[i * 6 + 1],
                                        tcpList.m_czCurrentAddress[i * 6 + 2],
                                        tcpList.m_czCurrentAddress[i * 6 + 3],
                                        tcpList.m_czCurrentAddress[i * 6 + 4],
                                        tcpList.m_czCurrentAddress[i * 6 + 5]);

                                    string localIp = null;
                                    // The condition reduces to major version 6 or higher; the IP
                                    // is read from bytes 592..595.
                                    if (osinfo.dwMajorVersion != 4 && osinfo.dwMajorVersion >= 6)
                                    {
                                        /* use 592-595 for vista+ */
                                        localIp = String.Format("{0}.{1}.{2}.{3}",
                                            rasLinks.RasLinks[j].ProtocolBuffer[592],
                                            rasLinks.RasLinks[j].ProtocolBuffer[593],
                                            rasLinks.RasLinks[j].ProtocolBuffer[594],
                                            rasLinks.RasLinks[j].ProtocolBuffer[595]);
                                    }

                                    logger.Debug("local mac " + macAddress + " remote mac " + localMac);
                                    // A null macAddress throws here. The per-adapter catch logs
                                    // it, every adapter fails the same way, and the method returns
                                    // null.
                                    if (macAddress.Equals(localMac))
                                    {
                                        // On a match the driver handle and the GCHandle are
                                        // released before returning; the finally block still frees
                                        // the RAS buffer.
                                        Ndisapi.CloseFilterDriver(hOpen);
                                        gcPtcpList.Free();
                                        return localIp;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Errors are logged per adapter so the search continues with the next
                            // slot.
                            logger.Error("Adapters.IsPrivateAdapter()", e);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(phRasLinks);
                        }
                    }
                }
                else
                {
                    logger.Debug("driver is not loaded ");
                }
                Ndisapi.CloseFilterDriver(hOpen);
                gcPtcpList.Free();
            }
            catch (Exception e)
            {
                logger.Error("Adapters.IsPrivateAdapter()", e);
            }
            return null;
        }

        #region IsAdapterPrivateAndReturnDNS functions **************************
        /// <summary>
        /// Finds the WAN link whose adapter MAC equals macAddress, then looks up the interface
        /// whose first IPv4 unicast address equals that link's IP, and returns the interface's
        /// first IPv4 DNS server as text. It returns null when any step finds nothing. The log
        /// messages reuse IsPrivateAdapter's name.
        /// </summary>
        public static String IsAdapterPrivateAndReturnDNS(String macAddress)
        {
            logger.Debug("Adapters.IsPrivateAdapter()");
            try
            {
                OSVERSIONINFO osinfo = OSVERSIONINFO.GetVersion();
                Ndisapi.GetMTUDecrement();
                Ndisapi.GetAdaptersStartupMode();
                IntPtr hOpen = Ndisapi.OpenFilterDriver(driverPath);
                TCP_AdapterList tcpList = new TCP_AdapterList();
                GCHandle gcPtcpList = GCHandle.Alloc(tcpList);
                if (Ndisapi.IsDriverLoaded(hOpen))
                {
                    Ndisapi.GetTcpipBoundAdaptersInfo(hOpen, ref tcpList);
                    for (int i = 0; i < (int)tcpList.m_nAdapterCount; i++)
                    {
                        IntPtr phRasLinks = IntPtr.Zero;
                        try
                        {
                            string name = Ndisapi.ConvertAdapterName(tcpList.m_szAdapterNameList, i * 256, (uint)osinfo.dwPlatformId, (uint)osinfo.dwMajorVersion);
                            logger.Debug(String.Format("found adapter {0:#} with name: {1:#}", i, name));

                            if (tcpList.m_nAdapterMediumList[i] == (uint)NDIS_MEDIUM.NdisMediumWan)
                            {
                                logger.Debug("adapter is wan ");
                                /*
                                 * These are all PPP connections
                                 */
                                phRasLinks = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RAS_LINKS)));
                                Ndisapi.GetRasLinks(hOpen, tcpList.m_nAdapterHandle[i], phRasLinks);
                                RAS_LINKS rasLinks = (RAS_LINKS)Marshal.PtrToStructure(phRasLinks, typeof(RAS_LINKS));
                                logger.Debug("Adapters.GetEnabledAdapters(): Found RasLinks, count=" + rasLinks.nNumberOfLinks);
                                for (int j = 0; j < (int)rasLinks.nNumberOfLinks; j++)
                                {
                                    string localMac = String.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
                                        tcpList.m_czCurrentAddress[i * 6],
                                        tcpList.m_czCurrentAddress[i * 6 + 1],
                                        tcpList.m_czCurrentAddress[i * 6 + 2],
                                        tcpList.m_czCurrentAddress[i * 6 + 3],
                                        tcpList.m_czCurrentAddress[i * 6 + 4],
                                        tcpList.m_czCurrentAddress[i * 6 + 5]);

                                    /* for version 4 ip address location is at 4,5,6,7 */
                                    string localIp = null;
                                    // The IP offsets follow the same choice by major version as in
                                    // GetEnabledAdapters: 4..7, 8..11, or 584..587.
                                    if (osinfo.dwMajorVersion == 4)
                                    {
                                        /* use 4-7 for version 98 */
                                        localIp = String.Format("{0}.{1}.{2}.{3}",
                                            rasLinks.RasLinks[j].ProtocolBuffer[4],
                                            rasLinks.RasLinks[j].ProtocolBuffer[5],
                                            rasLinks.RasLinks[j].ProtocolBuffer[6],
                                            rasLinks.RasLinks[j].ProtocolBuffer[7]);
                                    }
                                    else if (osinfo.dwMajorVersion < 6) /* version 2000, ex, 2003 */
                                    {
                                        /* use 8-11 for 2000, xp, and 2003 */
                                        localIp = String.Format("{0}.{1}.{2}.{3}",
                                            rasLinks.RasLinks[j].ProtocolBuffer[8],
                                            rasLinks.RasLinks[j].ProtocolBuffer[9],
                                            rasLinks.RasLinks[j].ProtocolBuffer[10],
                                            rasLinks.RasLinks[j].ProtocolBuffer[11]);
                                        // Prints both four-byte groups to the console for
                                        // comparison; only bytes 8..11 are used as the IP.
                                        Console.WriteLine(String.Format("IP: exp {0}.{1}.{2}.{3} other {4}.{5}.{6}.{7}",
                                            rasLinks.RasLinks[j].ProtocolBuffer[8],
                                            rasLinks.RasLinks[j].ProtocolBuffer[9],
                                            rasLinks.RasLinks[j].ProtocolBuffer[10],
                                            rasLinks.RasLinks[j].ProtocolBuffer[11],
                                            rasLinks.RasLinks[j].ProtocolBuffer[4],
                                            rasLinks.RasLinks[j].ProtocolBuffer[5],
                                            rasLinks.RasLinks[j].ProtocolBuffer[6],
                                            rasLinks.RasLinks[j].ProtocolBuffer[7]));
                                    }
                                    else /* version vista, 7, etc */
                                    {
                                        // Prints bytes 584..587 and 588..591 side by side; only
                                        // the first group becomes localIp.
                                        Console.WriteLine(String.Format("IP: exp {0}.{1}.{2}.{3} other {4}.{5}.{6}.{7}",
                                            rasLinks.RasLinks[j].ProtocolBuffer[584],
                                            rasLinks.RasLinks[j].ProtocolBuffer[585],
                                            rasLinks.RasLinks[j].ProtocolBuffer[586],
                                            rasLinks.RasLinks[j].ProtocolBuffer[587],
                                            rasLinks.RasLinks[j].ProtocolBuffer[588],
                                            rasLinks.RasLinks[j].ProtocolBuffer[589],
                                            rasLinks.RasLinks[j].ProtocolBuffer[590],
                                            rasLinks.RasLinks[j].ProtocolBuffer[591]));
                                        /* use 584-587 for vista+ */
                                        localIp = String.Format("{0}.{1}.{2}.{3}",
                                            rasLinks.RasLinks[j].ProtocolBuffer[584],
                                            rasLinks.RasLinks[j].ProtocolBuffer[585],
                                            rasLinks.RasLinks[j].ProtocolBuffer[586],
                                            rasLinks.RasLinks[j].ProtocolBuffer[587]);
                                    }

                                    logger.Debug("local mac " + macAddress + " remote mac " + localMac);
                                    // If the matched link's interface or its DNS server is not
                                    // found, the search goes on with the remaining links and
                                    // adapters.
                                    if (macAddress.Equals(localMac))
                                    {
                                        // Reads the interface list fresh at this point rather than
                                        // reusing an earlier snapshot.
                                        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                                        {
                                            bool foundAdapter = false;
                                            foreach (UnicastIPAddressInformation uni in adapter.GetIPProperties().UnicastAddresses)
                                            {
                                                // Only each interface's first IPv4 address is
                                                // compared. If it differs, the interface is skipped
                                                // and the search goes on with the next one.
                                                if (uni.Address.AddressFamily == AddressFamily.InterNetwork)
                                                {
                                                    // The break leaves the address loop with
                                                    // foundAdapter still false, so the next interface is
                                                    // tried.
                                                    if (!uni.Address.ToString().Equals(localIp))
                                                        break;
                                                    foundAdapter = true;
                                                    // Only IPv4 DNS servers qualify; the first one in
                                                    // the interface's list is returned.
                                                    foreach (IPAddress local in adapter.GetIPProperties().DnsAddresses)
                                                    {
                                                        if ((local.AddressFamily == AddressFamily.InterNetwork))
                                                        {
                                                            // Releases the driver handle and GCHandle before the
                                                            // early return; the finally block frees the RAS
                                                            // buffer.
                                                            Ndisapi.CloseFilterDriver(hOpen);
                                                            gcPtcpList.Free();
                                                            return local.ToString();
                                                        }
                                                    }
                                                    // The interface matched but had no IPv4 DNS server.
                                                    // foundAdapter stops the interface search, and the
                                                    // method may still end up returning null.
                                                    break;
                                                }
                                            }
                                            if (foundAdapter)
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            logger.Error("Adapters.IsPrivateAdapter()", e);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(phRasLinks);
                        }
                    }
                }
                else
                {
                    logger.Debug("driver is not loaded ");
                }
                // Normal exit when no link produced a DNS address; both handles are released
                // before falling through to null.
                Ndisapi.CloseFilterDriver(hOpen);
                gcPtcpList.Free();
            }
            catch (Exception e)
            {
                logger.Error("Adapters.IsPrivateAdapter()", e);
            }
            // Null means no matching link, no matching interface, no IPv4 DNS server, or a failure
            // in the driver phase.
            return null;
        }
        #endregion IsAdapterPrivateAndReturnDNS functions ***********************
    }
}
