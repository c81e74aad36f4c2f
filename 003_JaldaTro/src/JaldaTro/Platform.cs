using System;

namespace JaldaTro
{
    /// <summary>
    /// The operating system the program runs on.
    /// </summary>
    public static class Platform
    {
        public static bool isWindows { get { return OperatingSystem.IsWindows(); } }
        public static bool isLinux { get { return OperatingSystem.IsLinux(); } }

        /// <summary>
        /// The OS version; on Windows 7, 8 and 8.1 (kernel 6.1-6.3) the product version, so that it
        /// compares with Constants.OSVersion.
        /// </summary>
        public static Version Version
        {
            get
            {
                Version v = Environment.OSVersion.Version;
                if (isWindows && v.Major == 6 && v.Minor >= 1)
                    return v.Minor == 3 ? new Version(8, 1) : new Version(v.Minor + 6, 0);
                return v;
            }
        }
    }
}
