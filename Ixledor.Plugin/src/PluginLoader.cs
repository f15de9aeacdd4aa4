using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;

namespace Ixledor.Plugin
{
    public class AvailablePlugin
    {
        public IPlugin Instance;
        public string AssemblyPath;
    }

    public class AvailablePlugins : Collection<AvailablePlugin>
    {
        /// <summary>
        /// The plugin whose GUID (as a string) or Name is given, or null when none is.
        /// </summary>
        public AvailablePlugin Find(string plugin)
        {
            foreach (AvailablePlugin available in this)
            {
                if (available.Instance.GUID.ToString().Equals(plugin, StringComparison.OrdinalIgnoreCase) || available.Instance.Name == plugin)
                    return available;
            }
            return null;
        }
    }

    public static class PluginLoader
    {
        /// <summary>
        /// Creates each public concrete class of pluginType in the .dll files of the folder under
        /// the program's folder, hands it the host and initializes it. Null when that folder is
        /// missing.
        /// </summary>
        public static AvailablePlugins LoadPluginsOfType(IPluginHost host, string folder, Type pluginType)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
            if (!Directory.Exists(path))
                return null;

            var plugins = new AvailablePlugins();
            foreach (string file in Directory.GetFiles(path, "*.dll"))
            {
                foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes())
                {
                    if (type.IsAbstract || !pluginType.IsAssignableFrom(type))
                        continue;
                    var plugin = (IPlugin)Activator.CreateInstance(type);
                    var dialer = plugin as IDialerPlugin;
                    if (dialer != null)
                    {
                        dialer.Host = host;
                        dialer.Initialize();
                    }
                    plugins.Add(new AvailablePlugin { Instance = plugin, AssemblyPath = file });
                }
            }
            return plugins;
        }
    }
}
