using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FenteLix;
using log4net;

namespace Ixledor
{
    /// <summary>
    /// Where the service keeps its files. Each path ends with a directory separator.
    /// </summary>
    public class Directories
    {
        public static string Install = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        public static string Settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenteLix", "Settings") + Path.DirectorySeparatorChar;
        public static string Cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenteLix", "Cache") + Path.DirectorySeparatorChar;

        static Directories()
        {
            Directory.CreateDirectory(Settings);
            Directory.CreateDirectory(Cache);
        }
    }

    /// <summary>
    /// Which Windows the service runs on; on any other system all are false.
    /// </summary>
    public class BuildProps
    {
        static bool IsWindows(int major, int minor)
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && (os.Version.Major > major || (os.Version.Major == major && os.Version.Minor >= minor));
        }

        public static bool IsXP()
        {
            return IsWindows(5, 0) && !IsWindows(6, 0);
        }

        public static bool IsVista()
        {
            return IsWindows(6, 0) && !IsWindows(6, 1);
        }

        public static bool IsAtLeastWin7()
        {
            return IsWindows(6, 1);
        }
    }

    public class Misc
    {
        /// <summary>
        /// The id of the adapter that carries the hotspot.
        /// </summary>
        public static string GetThePrivateVAdapterGuid()
        {
            return IxledorNOWService.GetHotspotNIC();
        }
    }

    public class StringHelper
    {
        /// <summary>
        /// True when both name the same id, ignoring case and surrounding braces; false when
        /// either is empty.
        /// </summary>
        public static bool isSameGuid(string first, string second)
        {
            if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second))
                return false;
            return string.Equals(first.Trim('{', '}'), second.Trim('{', '}'), StringComparison.OrdinalIgnoreCase);
        }
    }

    public class SystemCommands
    {
        /// <summary>
        /// Starts the program named first in commandLine with the rest as its arguments, waits
        /// for it to exit and hands back its output. Returns its exit code.
        /// </summary>
        public static int RunSystemCommandExitWait(string commandLine, out string stdOut)
        {
            string[] parts = commandLine.Split(new[] { ' ' }, 2);
            var info = new ProcessStartInfo(parts[0], parts.Length > 1 ? parts[1] : string.Empty);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.CreateNoWindow = true;
            using (Process process = Process.Start(info))
            {
                stdOut = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }

    public class Messengers
    {
        /// <summary>
        /// True while the program is being updated; settings are not saved then.
        /// </summary>
        public static bool IsCurrentlyUpdating = false;
    }

    public class Logger
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(Logger));

        public static void ServerException(uint errorNumber)
        {
            log.Error(string.Format("Server exception 0x{0:X8}", errorNumber));
        }

        public static void ServerMessage(string message)
        {
            log.Error(message);
        }
    }

    /// <summary>
    /// Calls the idle function from a timer: with true a few seconds after it is set, then with
    /// false at a fixed period.
    /// </summary>
    public class IdleTask
    {
        public delegate void IdleDelegate(bool bInitialStart);

        const int FirstCallMs = 3000;
        const int PeriodMs = 60000;

        private static IdleDelegate onIdle;
        private static bool initialStart;
        private static Timer timer;

        public static void SetOnIdleFunction(IdleDelegate function)
        {
            onIdle = function;
            initialStart = true;
            if (timer != null)
                timer.Dispose();
            timer = new Timer(delegate
            {
                bool first = initialStart;
                initialStart = false;
                onIdle(first);
            }, null, FirstCallMs, PeriodMs);
        }
    }
}

namespace Inssider
{
    public class MacAddress
    {
        private readonly byte[] bytes;

        public MacAddress(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public override string ToString()
        {
            return BitConverter.ToString(bytes).Replace('-', ':');
        }
    }
}

namespace ErrorNumber
{
    public class ErrorMessages
    {
        public const string GLITCH_ERR_FINDIP_FAILED = "Could not read the addresses of this machine's adapters.";
        public const string GLITCH_ERR_NOT_READY_TO_SERVICE_NAT = "The hotspot's address scheme could not be set up or torn down.";
        public const string GLITCH_ERR_NO_NIC = "No free address was found for the hotspot adapter.";
        public const string GLITCH_ERR_SET_HOTSPOT_IP = "Could not set the hotspot adapter's address.";
    }
}

namespace ErrorNumbers
{
    public class ErrorNumbers
    {
        public const string NATCannotStartNatService = "The NAT service cannot start.";
    }
}
