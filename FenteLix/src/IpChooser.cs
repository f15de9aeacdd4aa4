/*
 * Picks an IPv4 address for the hotspot adapter that does not clash with private subnets already
 * present on the other adapters, and returns an empty string when none is free. All members share
 * one static IpInformation: lastUsedIp caches the pick, avoidedIps holds subnets seen on other
 * adapters (newest first, each stamped when seen), and blackListedIps holds fixed ranges.
 * GetUseableIp rescans the adapters into avoidedIps and keeps the cached address if IsUseable
 * still accepts it. Otherwise it tries 192.168, then 172.16-31, then 10 candidates, each from a
 * random start. Addresses are held as the uint from IpServices.IpStringToUlong, and all masking
 * relies on that byte layout.
 */
using System;
using System.Net.NetworkInformation;
using log4net;
using System.Collections.Generic;
using System.Net.Sockets;
using ErrorNumber;
using Analytics;
using Ixledor;

namespace FenteLix
{
	public class IpChooser
	{
        public IpChooser() {}

        /// <summary>
        /// Shared by every static method. GetIpInformation hands out this same object, so changes
        /// made through it are seen here.
        /// </summary>
        private static IpInformation ipInformation = new IpInformation();
        protected static readonly ILog log = LogManager.GetLogger(typeof(IpChooser));

        public static void SetIpInformation(IpInformation newipInformation)
        {
            ipInformation = newipInformation;
        }

        public static IpInformation GetIpInformation()
        {
            return ipInformation;
        }

        public static string GetUseableIp()
        {
            return GetUseableIp(false);
        }

        /// <summary>
        /// With recheck false, a non-empty cached address is returned without looking at the
        /// adapters. Every other result is also stored in lastUsedIp.
        /// </summary>
        public static string GetUseableIp(bool recheck)
        {
            if (!recheck && !string.IsNullOrEmpty(ipInformation.lastUsedIp))
                return ipInformation.lastUsedIp;

            // Ranges whose lastSeen is older than this were not refreshed by the scan below, and
            // the fallback at the end treats them as stale.
            DateTime oldTime = DateTime.Now;

            try
            {
                string ixledorNICGUID = IxledorNOWService.GetHotspotNIC();
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // The hotspot adapter is skipped so that its own address does not block the
                    // subnet it is meant to use.
                    if (StringHelper.isSameGuid(ixledorNICGUID, ni.Id))
                        continue;

                    foreach (UnicastIPAddressInformation unicastAddr in ni.GetIPProperties().UnicastAddresses)
                    {
                        try
                        {
                            if (unicastAddr.Address.AddressFamily == AddressFamily.InterNetwork && unicastAddr.IPv4Mask != null)
                            {
                                uint ip = IpServices.IpStringToUlong(unicastAddr.Address.ToString());
                                uint subnet = IpServices.IpStringToUlong(unicastAddr.IPv4Mask.ToString());

                                // 0x0A is a first octet of 10 and 0xA8C0 is 192.168. 0xF0FF keeps
                                // the first octet and the high half of the second, so 172.16
                                // through 172.31 all give 0x10AC.
                                if ((ip & 0xF0FF) == 0x10AC || (ip & 0xFFFF) == 0xA8C0 || (ip & 0xFF) == 0x0A) //172.16, 192.168, 10.0
                                {
                                    InsertNewAvoidedIP((ip & subnet), subnet);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error(ErrorMessages.GLITCH_ERR_FINDIP_FAILED, e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(ErrorMessages.GLITCH_ERR_FINDIP_FAILED, e);
            }

            // The previous pick is kept while no range covers it, so the address stays stable
            // across rechecks.
            if (!string.IsNullOrEmpty(ipInformation.lastUsedIp) && IsUseable(IpServices.IpStringToUlong(ipInformation.lastUsedIp)))
            {
                return ipInformation.lastUsedIp;
            }

            Random r = new Random();

            //try 192.168.0.1 - 192.168.254.1
            int startPos = r.Next(0, 0xFE);
            for (int step = 0x00; step <= 0xFE; step++)
            {
                // Modulo 255 visits third octets 0 to 254 once each. For example, startPos 200 at
                // step 60 gives 260 % 255 = 5, so 192.168.5.1.
                string newIp = "192.168." + (step + startPos) % 255 + ".1";
                if (IsUseable(IpServices.IpStringToUlong(newIp)))
                {
                    ipInformation.lastUsedIp = newIp;
                    return ipInformation.lastUsedIp;
                }
            }

            //try 172.16.0.1 - 172.31.0.1
            startPos = r.Next(0, 0x0F);
            // Covers 16 second octets. For example, startPos 5 with step 12 gives (12+5)%16 = 1,
            // so 172.17.0.1.
            for (int step = 0x00; step <= 0x0F; step++)
            {
                string newIp = "172." + (0x10 + (step + startPos) % 16) + ".0.1";
                if (IsUseable(IpServices.IpStringToUlong(newIp)))
                {
                    ipInformation.lastUsedIp = newIp;
                    return ipInformation.lastUsedIp;
                }
            }

            //try 10.0.0.1 - 10.254.0.1
            startPos = r.Next(0, 0xFE);
            for (int step = 0x00; step <= 0xFE; step++)
            {
                string newIp = "10." + ((step + startPos) % 255) + ".0.1";
                if (IsUseable(IpServices.IpStringToUlong(newIp)))
                {
                    ipInformation.lastUsedIp = newIp;
                    return ipInformation.lastUsedIp;
                }
            }

            // Entries are inserted at index 0, so the last one is the oldest. If it was not seen
            // during this call, it is stale: it is dropped and the search is repeated with a rescan.
            if (ipInformation.avoidedIps.Count > 0 && ipInformation.avoidedIps[ipInformation.avoidedIps.Count - 1].lastSeen.CompareTo(oldTime) < 0)
            {
                // The rescan in the recursive call re-adds current subnets with fresh times. Each
                // pass drops one stale entry from the end, until the oldest entry is fresh or the
                // list is empty.
                ipInformation.avoidedIps.RemoveAt(ipInformation.avoidedIps.Count - 1);
                return GetUseableIp(true);
            }

            Reporting.logCrashWithFullLog(0xCF005003u);
            Reporting.logCrashWithFullLog(ErrorMessages.GLITCH_ERR_NO_NIC);
            // Clearing the cache makes the next call without recheck search again.
            ipInformation.lastUsedIp = string.Empty;
            return ipInformation.lastUsedIp;
        }

        private static bool IsUseable(uint ip)
        {
            try
            {
                log.Debug("Testing " + IpServices.UlongToIpString(ip));
                bool avoid = false;
                foreach (AvoidedIPRange r in ipInformation.blackListedIps)
                {
                    if ((ip & r.mask) == (r.ip & r.mask))
                    {
                        log.Debug("Backlisted Subnet " + IpServices.UlongToIpString(r.ip));
                        avoid = true;
                        break;
                    }
                }

                if (!avoid)
                {
                    foreach (AvoidedIPRange r in ipInformation.avoidedIps)
                    {
                        if ((ip & r.mask) == (r.ip & r.mask))
                        {
                            log.Debug("Avoided Subnet " + IpServices.UlongToIpString(r.ip));
                            avoid = true;
                            break;
                        }
                    }
                }

                return !avoid;
            }
            catch (Exception e)
            {
                log.Error("Couldn't test ip: " + ip, e);
                // An error counts as not usable, so the caller moves on to the next candidate.
                return false;
            }
        }

        private static void InsertNewAvoidedIP(uint ip, uint mask)
        {
            AvoidedIPRange nr = new AvoidedIPRange();
            nr.ip = ip;
            nr.mask = mask;
            // An entry for the same network, judged with each entry's own mask, is replaced. A
            // subnet seen again therefore moves to the front with a new lastSeen instead of being
            // listed twice.
            ipInformation.avoidedIps.RemoveAll(delegate(AvoidedIPRange r) { return (nr.ip & nr.mask) == (r.ip & r.mask); });
            ipInformation.avoidedIps.Insert(0, nr);
        }

        /// <summary>
        /// An IPv4 network as address and mask in the IpStringToUlong layout. lastSeen is the
        /// creation time, and it is what the stale check in GetUseableIp compares.
        /// </summary>
        public class AvoidedIPRange
        {
            public uint ip;
            public uint mask;
            public DateTime lastSeen;

            public AvoidedIPRange(uint ip, uint mask)
            {
                this.ip = ip;
                this.mask = mask;
                this.lastSeen = DateTime.Now;
            }

            public AvoidedIPRange(string ip, string mask) : this(IpServices.IpStringToUlong(ip), IpServices.IpStringToUlong(mask)) { }

            public AvoidedIPRange() : this(0, 0) { }
        }

        public class IpInformation
        {
            public string lastUsedIp;
            public List<AvoidedIPRange> avoidedIps;
            // Not saved: the constructor always adds both ranges, and loading a saved list would
            // add them again at every start.
            [System.Xml.Serialization.XmlIgnore]
            public List<AvoidedIPRange> blackListedIps;

            public IpInformation()
            {
                lastUsedIp = string.Empty;
                avoidedIps = new List<AvoidedIPRange>();
                blackListedIps = new List<AvoidedIPRange>();
                blackListedIps.Add(new AvoidedIPRange("127.0.0.1", "255.0.0.0"));
                blackListedIps.Add(new AvoidedIPRange("169.254.0.0", "255.0.0.0"));
            }
        }
    }
}
