/*
 * Runs the service in a fixed order: plugins are loaded, settings opened and adapters read before
 * the address scheme is set up and the NAT started. After Enter it undoes these in reverse order
 * and saves the settings last, after the plugins are closed.
 */
using System;
using log4net;
using log4net.Config;

namespace FenteLix
{
    /// <summary>
    /// Starts the hotspot service, runs it until Enter or the end of input, then stops it.
    /// </summary>
    public class Program
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(Program));

        public static void Main()
        {
            BasicConfigurator.Configure();
            Plugins.GetInstance();
            SaveFile.OpenSettings();
            Adapters.GetAdapters();
            // Each step's return value is only logged, so a failed setup still leads on to the
            // wait and the teardown below.
            log.Info("SetupIPScheme: " + IpServices.SetupIPScheme());
            log.Info("StartNat: " + Adapters.StartNat());

            Console.WriteLine("FenteLix is running; press Enter to stop.");
            Console.ReadLine();

            // The NAT stops before the address scheme it runs over is torn down.
            log.Info("StopNat: " + Adapters.StopNat());
            log.Info("TeardownIPScheme: " + IpServices.TeardownIPScheme());
            Plugins.GetInstance().ClosePlugins();
            SaveFile.Save();
            log.Info("Settings saved in " + Ixledor.Directories.Settings);
        }
    }
}
