/*
 * Hosts SlipStreamClientPlugin in a console process. Main sets the plugin's Host to a
 * ClientPluginHost before calling Initialize, keeps the process alive until Enter, and then
 * disposes the plugin.
 */
using System;
using System.Runtime.Remoting.Channels.Ipc;
using FenteLix;
using Iridium;
using Ixledor.Plugin;
using log4net;
using log4net.Config;

namespace SlipStreamHost
{
    /// <summary>
    /// The client program's part for SlipStreamClientPlugin: registers its server through the
    /// service's Plugins and logs its errors.
    /// </summary>
    class ClientPluginHost : IClientPluginHost
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(ClientPluginHost));

        public IpcServerChannel RegisterServer(Type serverType, string serverName)
        {
            // Registration goes through the service's Plugins singleton, and its channel is handed
            // back to the plugin unchanged.
            return Plugins.GetInstance().RegisterServer(serverType, serverName);
        }

        public void LogError(IPlugin plugin, object message, Exception exception)
        {
            // The exception goes to log4net as its own argument, so its details are logged along
            // with the plugin-prefixed message.
            log.Error(plugin.Name + ": " + message, exception);
        }
    }

    static class Program
    {
        static void Main()
        {
            BasicConfigurator.Configure();
            var plugin = new SlipStreamClientPlugin();
            plugin.Host = new ClientPluginHost();
            plugin.Initialize();

            Console.WriteLine("SlipStream server is running; press Enter to stop.");
            Console.ReadLine();
            // This runs only once ReadLine returns, on Enter or at the end of input.
            plugin.Dispose();
        }
    }
}
