/*
 * Hosts the dialer plugins. The static constructor builds the one instance, which loads saved
 * plugin settings, hooks the idle and client-count events, and only then loads the plugins.
 * Plugins call back through the host interfaces to read and write settings, log under their own
 * name, add NAT firewall entries, override the internet adapter and set up IPC remoting. Settings
 * live in a dictionary keyed by plugin GUID, and every change rewrites PluginSettings.xml. Idle
 * and client-count events reach the plugins through static handlers that pass them on to
 * DialerPluginProxy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using System.Xml.Serialization;

using Ixledor;
using log4net;

#region Dialer Plugins
using Ixledor.Plugin;
#endregion Dialer Plugins

namespace FenteLix
{
    public class Plugins : IPluginHost, IServerPluginHost
    {
        /// <summary>
        /// XML form of one plugin's settings: XmlSerializer cannot write a Dictionary, so the
        /// settings are kept as a list of key-value pairs for saving.
        /// </summary>
        public struct SaveableSettingCollection
        {
            public String guid;
            public String name;
            public List<StringPluginSettingPair> settings;
        }

        public struct StringPluginSettingPair
        {
            public String key;
            public PluginSetting value;
        }

        protected static readonly ILog log = LogManager.GetLogger(typeof(Plugins));

        private static readonly Plugins instance;
        private static IdleTask.IdleDelegate onIdleHandler;
        private static IxledorNOWService.ClientConnectDelegate clientConnectHandler;

        /// <summary>
        /// Runs once before the class is first used; the constructor loads settings and hooks
        /// events before FindPlugins runs, so the settings dictionary exists by the time the loader
        /// is handed this host.
        /// </summary>
        static Plugins()
        {
            instance = new Plugins();
            instance.FindPlugins();
        }

        /// <summary>
        /// Starts empty so iteration works before FindPlugins, which also puts an empty collection
        /// here when the loader returns null.
        /// </summary>
        AvailablePlugins availablePlugins = new AvailablePlugins();
        /// <summary>
        /// Keyed by plugin GUID string; OpenSettings sets it to a loaded or empty dictionary on
        /// every path.
        /// </summary>
        Dictionary<string, PluginSettingCollection> pluginSettings;
        private Plugins()
        {
            OpenSettings();

            // Hook events
            if (onIdleHandler == null)
                onIdleHandler = OnIdle;
            // The handler is kept in a static field, so the delegate passed to IdleTask stays
            // referenced as long as the type is loaded.
            IdleTask.SetOnIdleFunction(onIdleHandler);

            if (clientConnectHandler == null)
                clientConnectHandler = OnClientConnect;
            // The constructor runs only from the static constructor, so this subscription is added
            // once per process.
            IxledorNOWService.ConnectedClientCountChange += clientConnectHandler;
        }

        public static Plugins GetInstance()
        {
            return instance;
        }

        #region IPluginHost Members

        public AvailablePlugins AvailableDialerPlugins
        {
            get { return availablePlugins; }
            set { availablePlugins = value; }
        }

        public void FindPlugins()
        {
            // Asks the loader for plugins of IDialerPlugin type from the Plugins folder, with this
            // object as their host.
            availablePlugins = PluginLoader.LoadPluginsOfType(this, "Plugins", typeof (IDialerPlugin));
            if (availablePlugins == null)
            {
                log.Debug("No dialer plugins found.");
                availablePlugins = new AvailablePlugins();
                return;
            }
            foreach (AvailablePlugin plugin in availablePlugins)
            {
                log.Debug("Have plugin '" + plugin.Instance.Name + "' at " + plugin.AssemblyPath);
            }
        }

        public void ClosePlugins()
        {
            ClosePlugins(availablePlugins);
        }
        /// <summary>
        /// Disposes each plugin and clears its Instance before emptying the collection, so later
        /// DialerPluginProxy calls reach no plugin when this is the host's own collection.
        /// </summary>
        public void ClosePlugins(AvailablePlugins colAvailablePlugins)
        {
            foreach (AvailablePlugin plugin in colAvailablePlugins)
            {
                plugin.Instance.Dispose();
                plugin.Instance = null;
            }

            colAvailablePlugins.Clear();
        }

        #region Idle Time Functions

        /// <summary>
        /// Static so it can be stored in onIdleHandler and passed to IdleTask before the instance
        /// is assigned.
        /// </summary>
        private static void OnIdle(bool bInitialStart)
        {
            log.Debug("OnIdle: " + bInitialStart);
            DialerPluginProxy.OnIdle(bInitialStart);
        }

        // SettingsFile
        private void OpenSettings()
        {
            try
            {
                // The file name is appended without a separator, so the path is only inside the
                // settings folder if Directories.Settings ends with one.
                if (File.Exists(Directories.Settings + "PluginSettings.xml"))
                {
                    var serializer = new XmlSerializer(typeof(List<SaveableSettingCollection>));
                    // Reading the whole file into a string first means the file is closed before
                    // deserialization starts.
                    TextReader reader = new StringReader(File.ReadAllText(Directories.Settings + "PluginSettings.xml"));

                    log.Debug("Plugins.OpenSettings: opened file, trying to read settings...");

                    // Any failure here, including malformed XML or a duplicate key in the
                    // conversion, lands in the catch and leaves an empty dictionary, so the saved
                    // plugin settings are dropped and the next save overwrites the file with what
                    // remains.
                    var colSavedPluginSettings = (List<SaveableSettingCollection>)serializer.Deserialize(reader);
                    pluginSettings = ConvertSaveableSettingCollectionToPluginSettingsCollectionDictionary(colSavedPluginSettings);
                    reader.Close();
                }
                else
                {
                    log.Debug("Plugins.OpenSettings: Did not find settings");
                    pluginSettings = new Dictionary<string, PluginSettingCollection>();
                }
            }
            catch (Exception explugin)
            {
                log.Error("Plugins.OpenSettings: Exception while opening settings: ", explugin);
                pluginSettings = new Dictionary<string, PluginSettingCollection>();
            }
        }
        private Dictionary<string, PluginSettingCollection> ConvertSaveableSettingCollectionToPluginSettingsCollectionDictionary(List<SaveableSettingCollection> colSavedPluginSettings)
        {
            var colRet = new Dictionary<string, PluginSettingCollection>();
            foreach (var settingsCollection in colSavedPluginSettings) {
                var thisColl = new PluginSettingCollection();
                thisColl.guid = settingsCollection.guid;
                thisColl.name = settingsCollection.name;

                foreach (var strPair in settingsCollection.settings) {
                    // Dictionary.Add throws when two saved settings of one plugin share a key, and
                    // the Add below throws when two collections share a GUID.
                    thisColl.settings.Add(strPair.key, strPair.value);
                }

                colRet.Add(thisColl.guid, thisColl);
            }

            return colRet;
        }
        /// <summary>
        /// Reverse of the conversion above; each dictionary entry becomes one
        /// SaveableSettingCollection with its settings flattened into key-value pairs.
        /// </summary>
        private List<SaveableSettingCollection> ConvertPluginSettingsCollectionToSaveableSettingCollectionList(Dictionary<string, PluginSettingCollection> colPluginSettings)
        {
            var colRet = new List<SaveableSettingCollection>();
            foreach (var key in colPluginSettings.Keys) {
                PluginSettingCollection settingsCollection = colPluginSettings[key];

                SaveableSettingCollection thisColl = new SaveableSettingCollection();
                thisColl.guid = settingsCollection.guid;
                thisColl.name = settingsCollection.name;
                thisColl.settings = new List<StringPluginSettingPair>();

                foreach (string setting_key in settingsCollection.settings.Keys) {
                    PluginSetting value = settingsCollection.settings[setting_key];

                    StringPluginSettingPair kvPair = new StringPluginSettingPair();
                    kvPair.key = setting_key;
                    kvPair.value = value;
                    thisColl.settings.Add(kvPair);
                }

                colRet.Add(thisColl);
            }

            return colRet;
        }

        // SettingsFile
        private void SaveSettings()
        {
            try
            {
                log.Debug("Plugins.SaveSettings: Trying to save...");

                XmlSerializer serializer = new XmlSerializer(typeof(List<SaveableSettingCollection>));
                // StreamWriter creates or truncates the file, so every save rewrites all plugins'
                // settings; errors are logged and not thrown.
                using (TextWriter writer = new StreamWriter(Directories.Settings + "PluginSettings.xml"))
                    serializer.Serialize(writer, ConvertPluginSettingsCollectionToSaveableSettingCollectionList(pluginSettings));
            }
            catch (Exception e)
            {
                log.Error("Plugins.SaveSettings error: ", e);
            }
        }

        /// <summary>
        /// Seeds a default: a value already stored for this name, for example one read from
        /// PluginSettings.xml, is kept and the new one ignored.
        /// </summary>
        public void InitializeSetting(IPlugin plugin, PluginSetting setting)
        {
            AddSetting(plugin, setting, false);
        }

        /// <summary>
        /// Creates the plugin's collection on first use, writes the setting when it is new or
        /// writeIfExists is true, and saves the file on every call, even when nothing changed.
        /// </summary>
        private void AddSetting(IPlugin plugin, PluginSetting setting, bool writeIfExists)
        {
            if (!pluginSettings.ContainsKey(plugin.GUID.ToString())) {
                pluginSettings[plugin.GUID.ToString()] = new PluginSettingCollection(plugin);
            }
            PluginSettingCollection theCollection = pluginSettings[plugin.GUID.ToString()];

            bool settingExists = theCollection.settings.ContainsKey(setting.Name);
            if (!settingExists || writeIfExists) {
                log.Debug("Plugins.AddSetting: Writing out setting '" + setting.Name + "' for " + plugin.Name);
                theCollection.settings[setting.Name] = setting;
            }

            SaveSettings();
        }

        #endregion

        /// <summary>
        /// Looks up the plugin with availablePlugins.Find; if none is found nothing is written and
        /// no error is raised. Otherwise the setting is saved before the plugin is told through
        /// SettingChanged.
        /// </summary>
        public void AddOrUpdateSetting(string plugin, PluginSetting setting)
        {
            AvailablePlugin thePlugin = availablePlugins.Find(plugin);
            if (thePlugin != null) {
                log.Debug("Plugins.AddOrUpdateSetting: Write setting '" + setting.Name + "' for " + thePlugin.Instance.Name);
                AddSetting(thePlugin.Instance, setting, true);
                thePlugin.Instance.SettingChanged(setting);
            }
        }

        /// <summary>
        /// Overwrites and saves like the string overload but does not call SettingChanged on the
        /// plugin.
        /// </summary>
        public void AddOrUpdateSetting(IPlugin plugin, PluginSetting setting)
        {
            AddSetting(plugin, setting, true);
        }

        /// <summary>
        /// Returns null when the plugin is not found, has no stored collection, or has no value for
        /// this name.
        /// </summary>
        public PluginSetting GetSetting(string plugin, string setting)
        {
            var thePlugin = availablePlugins.Find(plugin);
            if (thePlugin != null) {
                if (pluginSettings.ContainsKey(thePlugin.Instance.GUID.ToString())) {
                    var theCollection = pluginSettings[thePlugin.Instance.GUID.ToString()];

                    if (theCollection.settings.ContainsKey(setting)) {
                        // Only return a value if there was one set
                        return theCollection.settings[setting];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Looks in the plugin's own collection by the setting's name; on a miss it retries through
        /// the string overload, passing the plugin's GUID string as the plugin to find, and returns
        /// null if that misses too.
        /// </summary>
        public PluginSetting GetSetting(IPlugin plugin, PluginSetting setting)
        {
            if (pluginSettings.ContainsKey(plugin.GUID.ToString())) {
                var theCollection = pluginSettings[plugin.GUID.ToString()];

                if (theCollection.settings.ContainsKey(setting.Name)) {
                    // Only return a value if there was one set
                    return theCollection.settings[setting.Name];
                }
            }

            return GetSetting(plugin.GUID.ToString(), setting.Name);
        }

        /// <summary>
        /// Each log overload prefixes the message with the calling plugin's name so entries can be
        /// told apart in the shared log.
        /// </summary>
        public void LogError(IPlugin plugin, string message)
        {
            log.Error(plugin.Name + ": " + message);
        }
        public void LogError(IPlugin plugin, string message, Exception exception)
        {
            log.Error(plugin.Name + ": " + message, exception);

        }

        public void LogDebug(IPlugin plugin, string message)
        {
            log.Debug(plugin.Name + ": " + message);
        }
        public void LogDebug(IPlugin plugin, string message, Exception exception)
        {
            log.Debug(plugin.Name + ": " + message, exception);
        }

        public void LogInfo(IPlugin plugin, string message)
        {
            log.Info(plugin.Name + ": " + message);
        }
        public void LogInfo(IPlugin plugin, string message, Exception exception)
        {
            log.Info(plugin.Name + ": " + message, exception);
        }


        public void AddFirewallEntry(FirewallEntry entry)
        {
            // Clears whatever is stored under this GUID before the entry is added again with its
            // action and rules.
            WinPkLib.NAT.RemoveFirewallEntry(entry.GUID);
            WinPkLib.NAT.AddFirewallEntry(entry.GUID, (Int32)entry.action);

            // GetType is compared exactly, so a rule whose type is a subclass of these two, or any
            // other type, adds nothing.
            foreach (var fwRule in entry.rules) {
                // ports
                if (fwRule.GetType() == typeof(FirewallPortRule)) {
                    var portRule = fwRule as FirewallPortRule;
                    if (portRule != null)
                        WinPkLib.NAT.AddFirewallPortRuleToEntry(entry.GUID, portRule.port);

                } else if (fwRule.GetType() == typeof(FirewallProtocolRule)) {
                    var protocolRule = fwRule as FirewallProtocolRule;
                    if (protocolRule != null)
                        WinPkLib.NAT.AddFirewallProtocolRuleToEntry(entry.GUID, protocolRule.protocol);

                }
            }
        }

        public void RemoveFirewallEntry(FirewallEntry entry)
        {
            WinPkLib.NAT.RemoveFirewallEntry(entry.GUID);
        }


        public void OverrideInternetAdapterGuid(string newAdapterGuid)
        {
            // The Guid constructor throws on a string that does not parse, so SetInternetAdapter
            // is skipped and the exception swallowed; for example "abc" changes nothing.
            try {
                // Check for a valid GUID
                new Guid(newAdapterGuid);
                WinPkLib.NAT.SetInternetAdapter(newAdapterGuid);
            }
            catch (Exception) {
                // Invalid GUID passed in
            }
        }

        public string GetFolderCache()
        {
            return Directories.Cache;
        }

        #endregion

        /// <summary>
        /// Instantiates and registers a Remoting Server Channel.
        /// </summary>
        /// <param name="serverType">Server object type</param>
        /// <param name="serverName">Server object name</param>
        /// <returns>IpcServerChannel - the remoting channel for use with a client</returns>
        public IpcServerChannel RegisterServer(Type serverType, string serverName)
        {
            IpcServerChannel channel = null;
            try
            {
                // The port name comes from the type's full name, and GetServerReference builds the
                // same name from the same type, so both sides must pass the same Type.
                string channelName = "IpcEndpoint" + serverType.FullName;
                // Only the account that runs this process may connect to the channel.
                string account = WindowsIdentity.GetCurrent().Name;
                Console.WriteLine("authorizedGroup = " + account);

                IDictionary d = new Hashtable();
                d["portName"] = channelName;
                d["authorizedGroup"] = account;

                channel = new IpcServerChannel(d, new BinaryServerFormatterSinkProvider());
                try
                {
                    // A failure to register the channel, such as one already registered under this
                    // name, is logged and the service type is still registered below.
                    ChannelServices.RegisterChannel(channel, true);
                }
                catch (Exception ex) {
                    log.Error("Plugins.RegisterServer: ChannelServices.RegisterChannel: ", ex);
                }

                // Singleton mode means one server object answers all calls on this name.
                RemotingConfiguration.RegisterWellKnownServiceType(
                    serverType,
                    serverName,
                    WellKnownObjectMode.Singleton
                );
            }
            catch(Exception ex)
            {
                log.Error("Plugins.RegisterServer: ", ex);
                // Any other failure returns null, so callers have to check for it.
                channel = null;
            }
            return channel;
        }

        /// <summary>
        /// Obtains a local client reference to a Remoting Server/Provider
        /// </summary>
        /// <param name="serverType">Remote type to load (on client)</param>
        /// <param name="serverName">Remoting server name to retrieve</param>
        /// <returns>object - which represents the remote object via proxy.</returns>
        public object GetServerReference(Type serverType, string serverName)
        {
            Object proxyRef;
            try
            {
                string channelName = "IpcEndpoint" + serverType.FullName;
                string uri = "ipc://" + channelName + "/" + serverName;
                try
                {
                    var chan = new IpcClientChannel();
                    try
                    {
                        // Channel and client-type registration failures are each logged and do not
                        // stop Activator.GetObject from being tried.
                        ChannelServices.RegisterChannel(chan, true);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Plugins.GetServerReference: ChannelServices.RegisterChannel", ex);
                    }
                    RemotingConfiguration.RegisterWellKnownClientType(
                        serverType,
                        uri
                    );
                }
                catch (Exception ex)
                {
                    log.Error("Plugins.GetServerReference: ChannelServices.RegisterChannel", ex);
                }

                // Activator.GetObject returns a proxy without contacting the server, so a missing
                // server shows up when the proxy is first used; null comes back if this call
                // itself throws.
                proxyRef = Activator.GetObject(
                    serverType,
                    uri
                );
            }
            catch (Exception ex)
            {
                log.Error("Plugins.GetServerReference: ", ex);
                proxyRef = null;
            }
            return proxyRef;
        }

        #region Dialer Plugins Functions
        /// <summary>
        /// Static for the same reason as OnIdle; forwards the Connected count raised by
        /// Clients.SetClientList.
        /// </summary>
        private static void OnClientConnect(int cConnectedClients)
        {
            log.Debug("OnClientConnect: " + cConnectedClients);
            DialerPluginProxy.OnClientConnect(cConnectedClients);
        }
        #endregion Dialer Plugins Functions
    }
}
