/*
 * Keeps the hotspot service's shared state in static members and passes client-count changes on to
 * the dialer plugins. IxledorNOWService owns one IxledorState, and SaveFile replaces that state's
 * HotspotSettings object on load and reads it back on save. SaveFile also loads and saves the
 * static power-management and access-rights values, DualServer and ConnectionPausing.
 * Clients.SetClientList stores a new list and raises ConnectedClientCountChange with the number of
 * Connected entries. Plugins forwards that count through DialerPluginProxy to each loaded dialer
 * plugin, which logs a plugin that throws and carries on.
 */
using System.Collections.Generic;
using Iridium;
using Ixledor.Plugin;
using log4net;

namespace FenteLix
{
    /// <summary>
    /// The service's state in force, shared by every part of the service.
    /// </summary>
    public class IxledorNOWService
    {
        /// <summary>
        /// Receives the number of clients whose state is Connected, as counted in
        /// Clients.SetClientList.
        /// </summary>
        public delegate void ClientConnectDelegate(int cConnectedClients);

        public static event ClientConnectDelegate ConnectedClientCountChange;

        /// <summary>
        /// SaveFile loads this from the advanced section of the settings file and writes it back
        /// there; an old-format load leaves it unchanged.
        /// </summary>
        public static PowerManagementState powerManagementState = PowerManagementState.NONE;
        public static string DefaultClientAccessRights = string.Empty;

        /// <summary>
        /// The reference never changes, but its data field is replaced whenever SaveFile loads a
        /// file, so a HotspotSettings taken from GetSettings earlier keeps pointing at the old
        /// object.
        /// </summary>
        private static readonly IxledorState state = new IxledorState();

        public static IxledorState GetState()
        {
            return GetIxledorState();
        }

        public static IxledorState GetIxledorState()
        {
            return state;
        }

        public static HotspotSettings GetSettings()
        {
            // Returns the live object, not a copy, so changes made through it are what
            // SaveFile.Save writes out.
            return state.data;
        }

        /// <summary>
        /// The id of the adapter that carries the hotspot, empty when none is set.
        /// </summary>
        public static string GetHotspotNIC()
        {
            return state.data.currentAPGuid;
        }

        internal static void RaiseConnectedClientCountChange(int cConnectedClients)
        {
            // Copying the event into a local lets the null check and the call use the same
            // delegate, even if a handler is removed between them; with no subscribers nothing is
            // raised.
            ClientConnectDelegate handler = ConnectedClientCountChange;
            if (handler != null)
                handler(cConnectedClients);
        }
    }

    public class IxledorState
    {
        /// <summary>
        /// Starts as a default HotspotSettings so GetSettings returns an object before any settings
        /// file is loaded.
        /// </summary>
        public HotspotSettings data = new HotspotSettings();
    }

    public class HotspotSettings
    {
        /// <summary>
        /// Read from the branding theme each time a HotspotSettings is built, including when
        /// XmlSerializer builds one before filling it from a file.
        /// </summary>
        public string ssid = BrandingInformation.GetBranding().DefaultSsid;
        public string password = string.Empty;
        public bool internet = true;
        public string internetGuid = "{00000000-0000-0000-0000-000000000000}";
        public string currentAPGuid = string.Empty;
        public IxledorMode currentAPMode = new IxledorMode(IxledorAPMode.AP, IxledorAPEncrypt.WPA2);
        public int maxClients = 10;
        /// <summary>
        /// A value read from a new-format file is kept as saved, while the old-format import in
        /// SaveFile forces it to false.
        /// </summary>
        public bool running = false;
    }

    /// <summary>
    /// Serves as the advanced section of the settings file; SaveFile copies its values into
    /// DualServer, WinPkLib.NAT, ConnectionPausing and IxledorNOWService on load and gathers them
    /// back on save, so the running values live in those holders and not in an instance of this
    /// class.
    /// </summary>
    public class AdvancedOptions
    {
        public PowerManagementState powerManagement = PowerManagementState.NONE;
        public NxDomainState nxDomain = NxDomainState.ON;
        public string nxDomainIP = string.Empty;
        public bool useUPnPServer = true;
        public bool useUPnPForwarding = true;
        public IxledorPausePolicy usePausePolicy = IxledorPausePolicy.NEVER;
        public string defaultAccessRights = string.Empty;
    }

    public class IxledorMode
    {
        public IxledorAPMode mode;
        public IxledorAPEncrypt encryption;

        /// <summary>
        /// Parameterless constructor that XmlSerializer needs to create the object before setting
        /// its fields from XML.
        /// </summary>
        public IxledorMode()
        {
        }

        public IxledorMode(IxledorAPMode mode, IxledorAPEncrypt encryption)
        {
            this.mode = mode;
            this.encryption = encryption;
        }
    }

    public class IxledorNOWClientData
    {
        public IxledorNOWClientState state;
    }

    /// <summary>
    /// One adapter that can carry internet, as GetAdapters lists it.
    /// </summary>
    public class IxledorNOWInterfaceData
    {
        public string Name;
        public string Guid;
        public string Mac;
        public string Ip;
        public uint Type;
        public double Speed;
        public bool hasInternet;
        public bool WarnNoInternet;
        public InterfaceState State;
        public IDialerPlugin dialerPlugin;
        public List<PluginSettingCollection> settings = new List<PluginSettingCollection>();
    }

    public class Clients
    {
        /// <summary>
        /// SetClientList replaces this list rather than editing it, and GetClientList hands out the
        /// live list itself.
        /// </summary>
        private static List<IxledorNOWClientData> clientList = new List<IxledorNOWClientData>();

        public static List<IxledorNOWClientData> GetClientList()
        {
            return clientList;
        }

        /// <summary>
        /// Replaces the client list and tells the listeners how many clients are connected.
        /// </summary>
        public static void SetClientList(List<IxledorNOWClientData> newClientList)
        {
            clientList = newClientList;
            // Raises the count on every call, even if it has not changed; for example, states
            // Connected, Disconnected, Connected, Removed give 2.
            IxledorNOWService.RaiseConnectedClientCountChange(clientList.FindAll(delegate(IxledorNOWClientData c) { return c.state == IxledorNOWClientState.Connected; }).Count);
        }
    }

    public class ConnectionPausing
    {
        public static readonly ConnectionPausing Instance = new ConnectionPausing();

        private IxledorPausePolicy policy = IxledorPausePolicy.NEVER;

        public void SetUse(IxledorPausePolicy newPolicy)
        {
            policy = newPolicy;
        }

        public IxledorPausePolicy GetUsePolicy()
        {
            return policy;
        }
    }

    /// <summary>
    /// The hotspot's DNS and DHCP server: how it answers a name that does not exist.
    /// </summary>
    public class DualServer
    {
        /// <summary>
        /// No offset: the server listens on the standard ports.
        /// </summary>
        public const int DUALSERVER_OFFSET = 0;

        /// <summary>
        /// Static defaults used until a settings file sets them; SaveFile's fall-back to built-in
        /// defaults does not reset them.
        /// </summary>
        private static NxDomainState nxDomainHandling = NxDomainState.ON;
        private static string nxDomainIP = string.Empty;

        public static NxDomainState GetNxDomainHandling()
        {
            return nxDomainHandling;
        }

        public static void SetNxDomainHandling(NxDomainState state)
        {
            nxDomainHandling = state;
        }

        public static string GetNxDomainIP()
        {
            return nxDomainIP;
        }

        public static void SetNxDomainIP(string ip)
        {
            nxDomainIP = ip;
        }
    }

    /// <summary>
    /// Hands the service's events on to each loaded dialer plugin.
    /// </summary>
    public class DialerPluginProxy
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(DialerPluginProxy));

        public static void OnIdle(bool bInitialStart)
        {
            EachDialerPlugin("OnIdle", delegate(IDialerPlugin plugin) { plugin.OnIdle(bInitialStart); });
        }

        public static void OnClientConnect(int cConnectedClients)
        {
            EachDialerPlugin("OnClientConnect", delegate(IDialerPlugin plugin) { plugin.OnClientConnect(cConnectedClients); });
        }

        /// <summary>
        /// Calls each loaded dialer plugin; one that throws is logged and the others still get
        /// the call.
        /// </summary>
        private static void EachDialerPlugin(string call, System.Action<IDialerPlugin> action)
        {
            // Walks the host's current collection, which is empty after ClosePlugins, so calls
            // then reach no plugin.
            foreach (AvailablePlugin plugin in Plugins.GetInstance().AvailableDialerPlugins)
            {
                try
                {
                    // FindPlugins asks the loader for IDialerPlugin types, and a failed cast would
                    // be caught and logged like any exception the plugin throws.
                    action((IDialerPlugin)plugin.Instance);
                }
                catch (System.Exception e)
                {
                    log.Error("DialerPluginProxy." + call + ": " + plugin.Instance.Name, e);
                }
            }
        }
    }

    public class BrandingInformation
    {
        /// <summary>
        /// Created once when the type is initialised, so every caller of GetBranding shares this
        /// ProTheme instance.
        /// </summary>
        private static readonly Theme branding = new ProTheme();

        public static Theme GetBranding()
        {
            return branding;
        }
    }
}
