/*
 * Loads and saves the service's hotspot settings as XML. The public OpenSettings tries the user's
 * Settings.xml, else the installed default, then on failure a backup, and finally built-in
 * defaults. Each file load first tries IxledorSaveFileXml and, if that fails, the older
 * DataStorage layout. It then pushes the values into IxledorNOWService, DualServer, WinPkLib.NAT,
 * Clients, ConnectionPausing and IpChooser and calls Save. Save gathers the same values back,
 * writes Settings.xml and copies it to Settings_bak.xml, so unless Messengers.IsCurrentlyUpdating
 * is set a successful load leaves both files in the current format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using log4net;

using Ixledor;
namespace FenteLix
{
    public class SaveFile
    {
        public class IxledorSaveFileXml
        {
            public IpChooser.IpInformation ipInformation;
            public HotspotSettings settings;
            public AdvancedOptions advanced;
            public List<IxledorNOWClientData> clientInformation;

            /// <summary>
            /// XmlSerializer calls this constructor before reading, so a section missing from the
            /// file keeps these defaults, and Save relies on advanced being non-null.
            /// </summary>
            public IxledorSaveFileXml()
            {
                ipInformation = new IpChooser.IpInformation();
                settings = new HotspotSettings();
                advanced = new AdvancedOptions();
                clientInformation = new List<IxledorNOWClientData>();
            }
        }
        /// <summary>
        /// Older flat layout, read only when the current one fails to parse; its constructor sets
        /// the same defaults as HotspotSettings and AdvancedOptions, so an element missing from an
        /// old file takes the same value either way.
        /// </summary>
        public class DataStorage
        {
            public string ssid;
            public string password;
            public bool internet;
            public string internetGuid;
            public string currentAPGuid;
            public IxledorMode currentAPMode;
            public int maxClients;
            public bool running;
            public NxDomainState nxDomain;
            public bool useUPnPServer;
            public bool useUPnPForwarding;
            public List<IxledorNOWClientData> clientList;

            public DataStorage()
            {
                clientList = new List<IxledorNOWClientData>();
                ssid = BrandingInformation.GetBranding().DefaultSsid;
                password = string.Empty;
                currentAPGuid = string.Empty;
                currentAPMode = new IxledorMode(IxledorAPMode.AP, IxledorAPEncrypt.WPA2);
                maxClients = 10;
                running = false;
                internet = true;
                internetGuid = "{00000000-0000-0000-0000-000000000000}";
                nxDomain = NxDomainState.ON;
                useUPnPServer = true;
                useUPnPForwarding = true;
            }
        }

        protected static readonly ILog log = LogManager.GetLogger(typeof(SaveFile));

        public static void OpenSettings()
        {
            log.Info("SaveFile.OpenSettings: start");
            //Try the latest format, otherwise try the fallback to whatever we may find
            bool bSucceeded = false;
            // Because of the else, the installed default is tried only when the user file is
            // missing, not when it exists but fails to load; that case goes straight to the
            // backups below.
            if (File.Exists(Directories.Settings + "Settings.xml"))
            {
                try
                {
                    OpenSettings(Directories.Settings + "Settings.xml");
                    bSucceeded = true;
                }
                catch (Exception setex)
                {
                    log.Debug("SaveFile.OpenSettings: First failure, trying default settings file: ", setex);
                }
            }
            else if (File.Exists(Directories.Install + "Default-Settings.xml"))
            {
                try
                {
                    OpenSettings(Directories.Install + "Default-Settings.xml");
                    bSucceeded = true;
                }
                catch (Exception setex)
                {
                    log.Debug("SaveFile.OpenSettings: First failure, trying default settings file: ", setex);
                }
            }
            else
                log.Debug("SaveFile.OpenSettings: No Settings.xml in install or user Settings folder?");

            // The backups follow the same rule: Default-Settings_bak.xml is tried only when
            // Settings_bak.xml is missing.
            if (!bSucceeded)
            {
                //Try the backup
                if (File.Exists(Directories.Settings + "Settings_bak.xml"))
                {
                    try
                    {
                        OpenSettings(Directories.Settings + "Settings_bak.xml");
                        bSucceeded = true;
                    }
                    catch (Exception settingsex)
                    {
                        log.Error("SaveFile.OpenSettings: Second failure, trying default backup settings file: ", settingsex);
                    }
                }
                else if (File.Exists(Directories.Install + "Default-Settings_bak.xml"))
                {
                    try
                    {
                        OpenSettings(Directories.Install + "Default-Settings_bak.xml");
                        bSucceeded = true;
                    }
                    catch (Exception settingsex)
                    {
                        log.Error("SaveFile.OpenSettings: Second failure, trying default backup settings file: ", settingsex);
                    }
                }
                else
                    log.Debug("SaveFile.OpenSettings: No Settings_bak.xml in install or user Settings folder?");
            }

            // With nothing loaded, only the hotspot settings, client list and IP information are
            // reset; DualServer, NAT, pause policy, power management and access rights keep their
            // current values, and nothing is saved.
            if (!bSucceeded)
            {
                log.Debug("SaveFile.OpenSettings: No saved settings found!  Default settings loaded.");
                IxledorNOWService.GetState().data = new HotspotSettings();
                Clients.SetClientList(new List<IxledorNOWClientData>());
                // A fresh IxledorSaveFileXml is built just to obtain its default IP information.
                IpChooser.SetIpInformation(new IxledorSaveFileXml().ipInformation);
            }
        }
        private static void OpenSettings(string sFilename)
        {
            try
            {
                // Deserialize wraps a parse failure, such as a root element that does not match
                // the current layout, in InvalidOperationException, so only that falls back to the
                // old layout; other exceptions reach the caller.
                OpenSettingsXml(sFilename);
            }
            catch (InvalidOperationException invopsex)
            {
                log.Debug("SaveFile.OpenSettings: falling back to try old style XML.", invopsex);
                OpenSettingsXmlOld(sFilename);
            }
            // Saving right after a load rewrites the file in the current layout and refreshes the
            // backup, so an old-format file is converted once.
            Save();
        }
        private static void OpenSettingsXml(string sFilename)
        {
            var newStyleSerializer = new XmlSerializer(typeof(IxledorSaveFileXml));
            TextReader reader = new StringReader(File.ReadAllText(sFilename));


            log.Debug("SaveFile.OpenSettings: opened file, trying...");
            // A file that fails to parse throws here, before any state is assigned.
            var newStyleSettings = (IxledorSaveFileXml)newStyleSerializer.Deserialize(reader);

            // The deserialized object replaces the shared one, and running keeps whatever value
            // the file held.
            IxledorNOWService.GetState().data = newStyleSettings.settings;
            IxledorNOWService.powerManagementState = newStyleSettings.advanced.powerManagement;
            DualServer.SetNxDomainHandling(newStyleSettings.advanced.nxDomain);
            DualServer.SetNxDomainIP(newStyleSettings.advanced.nxDomainIP);
            WinPkLib.NAT.SetUPnPServer(newStyleSettings.advanced.useUPnPServer);
            WinPkLib.NAT.SetUPnPForwarding(newStyleSettings.advanced.useUPnPForwarding);
            // SetClientList raises the connected-client count to subscribers during the load.
            Clients.SetClientList(newStyleSettings.clientInformation);
            ConnectionPausing.Instance.SetUse(newStyleSettings.advanced.usePausePolicy);
            IpChooser.SetIpInformation(newStyleSettings.ipInformation);
            IxledorNOWService.DefaultClientAccessRights = newStyleSettings.advanced.defaultAccessRights;
            reader.Close();
        }
        private static void OpenSettingsXmlOld(string sFilename) {
            var oldStyleSerializer = new XmlSerializer(typeof(DataStorage));
            TextReader reader = new StringReader(File.ReadAllText(sFilename));

            log.Debug("SaveFile.OpenSettings: opened file, trying...");
            var oldStyleSettings = (DataStorage)oldStyleSerializer.Deserialize(reader);
            ConvertOldStyleSettigs(oldStyleSettings);

            reader.Close();
        }
        /// <summary>
        /// Copies into the existing HotspotSettings instead of replacing it, creating one only if
        /// the state holds none.
        /// </summary>
        private static void ConvertOldStyleSettigs(DataStorage oldStyle) {
            var settings = IxledorNOWService.GetSettings();
            if (settings == null)
            {
                settings = new HotspotSettings();
                IxledorNOWService.GetState().data = settings;
            }

            settings.currentAPGuid = oldStyle.currentAPGuid;
            settings.currentAPMode = oldStyle.currentAPMode;
            settings.internet = oldStyle.internet;
            settings.internetGuid = oldStyle.internetGuid;
            settings.maxClients = oldStyle.maxClients;
            settings.password = oldStyle.password;
            settings.running = false;
            settings.ssid = oldStyle.ssid;
            DualServer.SetNxDomainHandling(oldStyle.nxDomain);
            WinPkLib.NAT.SetUPnPServer(oldStyle.useUPnPServer);
            WinPkLib.NAT.SetUPnPForwarding(oldStyle.useUPnPForwarding);
            Clients.SetClientList(oldStyle.clientList);
            // The old layout has no pause policy, IP information or access rights, so each takes
            // the default from a freshly built IxledorSaveFileXml; powerManagementState and the NX
            // domain IP are left as they were.
            ConnectionPausing.Instance.SetUse(new IxledorSaveFileXml().advanced.usePausePolicy);
            IpChooser.SetIpInformation(new IxledorSaveFileXml().ipInformation);
            IxledorNOWService.DefaultClientAccessRights = new IxledorSaveFileXml().advanced.defaultAccessRights;
        }

        public static void Save()
        {
            // Nothing is written while Messengers.IsCurrentlyUpdating is set, including the save
            // that follows a load.
            if (Messengers.IsCurrentlyUpdating)
                return;

            try
            {
                var serializer = new XmlSerializer(typeof(IxledorSaveFileXml));
                // Creates the settings folder on first save so the StreamWriter below has a
                // directory to write to.
                if (!Directory.Exists(Directories.Settings))
                {
                    Directory.CreateDirectory(Directories.Settings);
                }

                var saveFile = new IxledorSaveFileXml();
                // These are the live objects, so the file reflects whatever the state holds at
                // this moment.
                saveFile.settings = IxledorNOWService.GetSettings();
                saveFile.clientInformation = Clients.GetClientList();
                saveFile.ipInformation = IpChooser.GetIpInformation();
                saveFile.advanced.nxDomain = DualServer.GetNxDomainHandling();
                saveFile.advanced.nxDomainIP = DualServer.GetNxDomainIP();
                saveFile.advanced.usePausePolicy = ConnectionPausing.Instance.GetUsePolicy();
                saveFile.advanced.powerManagement = IxledorNOWService.powerManagementState;
                saveFile.advanced.useUPnPServer = WinPkLib.NAT.GetUPnPServer();
                saveFile.advanced.useUPnPForwarding = WinPkLib.NAT.GetUPnPForwarding();
                saveFile.advanced.defaultAccessRights = IxledorNOWService.DefaultClientAccessRights;

                // The main file is written first; if that throws, the catch skips the copy and
                // Settings_bak.xml keeps the previous save.
                using (var writer = new StreamWriter(Directories.Settings + "Settings.xml"))
                    serializer.Serialize(writer, saveFile);
                // File.Copy without overwrite throws if the target exists, so the old backup is
                // deleted first.
                if (File.Exists(Directories.Settings + "Settings_bak.xml"))
                {
                    File.Delete(Directories.Settings + "Settings_bak.xml");
                }
                File.Copy(Directories.Settings + "Settings.xml", Directories.Settings + "Settings_bak.xml");
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so callers such as OpenSettings do not learn
                // that saving failed.
                log.Error("SaveFile.Save: Error: ", e);
            }
        }
    }
}
