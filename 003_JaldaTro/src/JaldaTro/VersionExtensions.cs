/*
 * Helpers that normalise System.Version values, whose unset Build and Revision read as -1.
 * FullVersion fills every unset part with 0, and the compare, equality and parse helpers all work
 * on that four-part form. Trim and Pad rebuild a version with a chosen number of parts.
 */
using System;
using JaldaTro;

namespace JaldaTro
{
    public static class VersionExtensions
    {
        public static int FullCompareTo(this Version v1, Version v2)
        {
            return v1.FullVersion().CompareTo(v2.FullVersion());
        }

        public static Version ParseFull(this string version)
        {
            Version p;
            if (Version.TryParse(version, out p))
                return p.FullVersion();
            return new Version(0, 0, 0, 0);
        }

        public static bool FullEquals(this Version v1, Version v2)
        {
            return v1.FullVersion().Equals(v2.FullVersion());
        }

        public static Version FullVersion(this Version v)
        {
            // For example, 1.2 becomes 1.2.0.0.
            return new Version(v.Major == -1 ? 0 : v.Major, v.Minor == -1 ? 0 : v.Minor, v.Build == -1 ? 0 : v.Build, v.Revision == -1 ? 0 : v.Revision);
        }

        public static Version Trim(this Version v, int maxComponents = -1, bool addZeroes=false)
        {
            int major = v.Major == -1 ? 0 : v.Major;
            int minor = v.Minor == -1 ? 0 : v.Minor;
            int build = v.Build == -1 ? 0 : v.Build;
            int rev = v.Revision == -1 ? 0 : v.Revision;

            if (maxComponents > 4)
                maxComponents = 4;

            if (maxComponents <= 0)
            {
                maxComponents = 4;
                if (v.Revision <= 0)
                    maxComponents--;
                if (v.Revision <= 0 && v.Build <= 0)
                    maxComponents--;
            }
            else if (addZeroes == false)
            {
                if (maxComponents == 4 && v.Revision <= 0)
                    maxComponents--;
                if (maxComponents == 3 && v.Build <= 0)
                    maxComponents--;
            }

            // A limit of 1 still returns major.minor.
            switch (maxComponents)
            {
                case 0:
                case 1:
                case 2:
                    return new Version(major, minor);
                case 3:
                    return new Version(major, minor,build);
            }
            return new Version(major, minor,build,rev);
        }

        public static Version Pad(this Version v, int minComponents=4)
        {
            int major = v.Major == -1 ? 0 : v.Major;
            int minor = v.Minor == -1 ? 0 : v.Minor;
            int build = v.Build == -1 ? 0 : v.Build;
            int rev = v.Revision == -1 ? 0 : v.Revision;

            if (minComponents > 4)
                minComponents = 4;
            if (minComponents < 2)
                minComponents = 2;

            switch (minComponents)
            {
                case 0:
                case 1:
                case 2:
                    return new Version(major, minor);
                case 3:
                    return new Version(major, minor, build);
            }
            return new Version(major, minor, build, rev);
        }
    }
}
