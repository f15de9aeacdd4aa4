// Stand-in for the Windows version API: the running system's platform and major version.
using System;

namespace Win32APISPace
{
    public struct OSVERSIONINFO
    {
        public int dwPlatformId;
        public int dwMajorVersion;

        public static OSVERSIONINFO GetVersion()
        {
            var info = new OSVERSIONINFO();
            info.dwPlatformId = (int)Environment.OSVersion.Platform;
            info.dwMajorVersion = Environment.OSVersion.Version.Major;
            return info;
        }
    }
}
