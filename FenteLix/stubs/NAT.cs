// Stand-in for the Windows NAT driver (WinPkLib): it keeps the NAT's state in memory and logs each
// call; no traffic is translated or filtered.
using System.Collections.Generic;
using log4net;

namespace WinPkLib
{
    public class NAT
    {
        /// <summary>
        /// One firewall entry: its action number and the port and protocol rules added to it, kept
        /// in the order they came.
        /// </summary>
        internal class FirewallEntryState
        {
            public int action;
            public List<int> ports = new List<int>();
            public List<int> protocols = new List<int>();
        }

        protected static readonly ILog log = LogManager.GetLogger(typeof(NAT));

        internal static int serverOffset;
        /// <summary>
        /// StartNatService sets this true and StopNatService sets it false.
        /// </summary>
        internal static bool running;
        internal static bool internet;
        internal static string internetGuid;
        internal static string privateAdapter;
        internal static string internetAdapter;
        /// <summary>
        /// UPnP server and forwarding start enabled, and the getters return whatever was last set.
        /// </summary>
        internal static bool upnpServer = true;
        internal static bool upnpForwarding = true;
        /// <summary>
        /// Keys are the guid strings exactly as passed, compared ordinally, so one id written with
        /// and without braces or in another case makes two entries.
        /// </summary>
        internal static readonly Dictionary<string, FirewallEntryState> firewall = new Dictionary<string, FirewallEntryState>();

        public static void SetServerOffset(int offset)
        {
            log.Info("NAT.SetServerOffset(" + offset + ")");
            serverOffset = offset;
        }

        /// <summary>
        /// Records the three arguments and marks the NAT running. A second call overwrites them.
        /// The adapter set by SetInternetAdapter is kept apart and is not touched here.
        /// </summary>
        public static void StartNatService(bool useInternet, string useInternetGuid, string usePrivateAdapter)
        {
            log.Info("NAT.StartNatService(" + useInternet + ", " + useInternetGuid + ", " + usePrivateAdapter + ")");
            internet = useInternet;
            internetGuid = useInternetGuid;
            privateAdapter = usePrivateAdapter;
            running = true;
        }

        /// <summary>
        /// Clears the running flag but keeps the adapters, the offset and the firewall entries as
        /// they were.
        /// </summary>
        public static void StopNatService()
        {
            log.Info("NAT.StopNatService()");
            running = false;
        }

        public static void FlushFirewall()
        {
            log.Info("NAT.FlushFirewall()");
            firewall.Clear();
        }

        public static void AddFirewallEntry(string guid, int action)
        {
            log.Info("NAT.AddFirewallEntry(" + guid + ", " + action + ")");
            // Adding a guid that is already present replaces its entry and drops the port and
            // protocol rules collected under the old one.
            firewall[guid] = new FirewallEntryState { action = action };
        }

        /// <summary>
        /// Removing a guid that is not present does nothing.
        /// </summary>
        public static void RemoveFirewallEntry(string guid)
        {
            log.Info("NAT.RemoveFirewallEntry(" + guid + ")");
            firewall.Remove(guid);
        }

        /// <summary>
        /// The entry must be added first, or the dictionary indexer throws KeyNotFoundException.
        /// The same port added twice is listed twice.
        /// </summary>
        public static void AddFirewallPortRuleToEntry(string guid, int port)
        {
            log.Info("NAT.AddFirewallPortRuleToEntry(" + guid + ", " + port + ")");
            firewall[guid].ports.Add(port);
        }

        /// <summary>
        /// Same rule as for ports: the guid must already have an entry, and duplicate protocols are
        /// kept.
        /// </summary>
        public static void AddFirewallProtocolRuleToEntry(string guid, int protocol)
        {
            log.Info("NAT.AddFirewallProtocolRuleToEntry(" + guid + ", " + protocol + ")");
            firewall[guid].protocols.Add(protocol);
        }

        public static void SetInternetAdapter(string guid)
        {
            log.Info("NAT.SetInternetAdapter(" + guid + ")");
            internetAdapter = guid;
        }

        public static void SetUPnPServer(bool use)
        {
            log.Info("NAT.SetUPnPServer(" + use + ")");
            upnpServer = use;
        }

        public static bool GetUPnPServer()
        {
            return upnpServer;
        }

        public static void SetUPnPForwarding(bool use)
        {
            log.Info("NAT.SetUPnPForwarding(" + use + ")");
            upnpForwarding = use;
        }

        public static bool GetUPnPForwarding()
        {
            return upnpForwarding;
        }
    }
}
