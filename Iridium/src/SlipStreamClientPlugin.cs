using System;
using System.Xml.Serialization;
using Ixledor.Plugin;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace Iridium {
  public class SlipStreamClientPlugin : IClientPlugin {
    
    internal static SlipStreamClientPlugin instance;
    private IClientPluginHost host;
    private IpcServerChannel channel;
    private string name = "SlipStream";
    private string description = "Plugin for displaying SlipStream menu items and available SlipStream-based licenses.";
    private string author = "Sample Vendor, Inc.";
    private string version = "1.0.0";

    private Guid guid = new Guid("53A60E06-2EBA-4FB5-9E9A-2AB470716553");
  
    ///<summary>Public no-parameter constructor.</summary>
    public SlipStreamClientPlugin() {
      // Each construction overwrites the static instance, so it refers to the most recently
      // created plugin.
      instance = this;
    }

    /// <summary>
    /// GUID of the plugin.
    /// </summary>
    public Guid GUID {
      get {
        return this.guid;
      }
    }

    /// <summary>
    /// User-readable description of the installed plugin.
    /// </summary>
    public string Description {
      get {
        return this.description;
      }
    }

    /// <summary>
    /// Vendor name
    /// </summary>
    public string Author {
      get {
        return this.author;
      }
    }

    /// <summary>
    /// Reference to the host interface that was used to load the plugin.
    /// </summary>
    public IClientPluginHost Host {
      get {
        return this.host;
      }
      set {
        this.host = value;
      }
    }


    /// <summary>
    /// User-readable name of the installed plugin.
    /// </summary>
    public string Name {
      get {
        return this.name;
      }
    }

    /// <summary>
    /// Version number of the plugin (x.y.z).
    /// </summary>
    public string Version {
      get {
        return this.version;
      }
    }
    
    /// <summary>
    /// Called on plugin load.
    /// </summary>
    public void Initialize() {
      try {
       // The channel is kept only so Dispose can unregister it; if registration throws, it stays
       // null.
       this.channel = Host.RegisterServer(typeof(SlipStreamServer), "SSPC_ViewRegistedMobile_CMD");
      }
      catch (Exception ex) {
        // The failure is logged rather than rethrown, so the plugin still loads without its
        // server.
        Host.LogError(this, "Unable to RegisterServer in RemotingSSPlugin", ex);
      }
    }

    /// <summary>
    /// Called on plugin unload.
    /// </summary>
    public void Dispose() {
      // Skipped when Initialize never registered a channel, so unload does not try to remove one
      // that does not exist.
      if (this.channel != null) {
        try {
          ChannelServices.UnregisterChannel(this.channel);
        }
        catch (Exception ex) {
          // Unregister errors are logged and swallowed so plugin unload always completes.
          Host.LogError(this, "Unable to UnregisterChannel in RemotingSSPlugin", ex);
        }
      }
    }

    /// <summary>
    /// Setting changes are ignored; nothing here depends on plugin settings.
    /// </summary>
    public void SettingChanged(PluginSetting setting){
    }
  }
}
