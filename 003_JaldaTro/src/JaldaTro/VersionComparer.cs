using System;
using System.Collections.Generic;

namespace JaldaTro
{
    public class VersionComparer : IEqualityComparer<Version>
    {
        public bool Equals(Version v1, Version v2)
        {
            return v1.FullEquals(v2);
        }

        public int GetHashCode(Version v)
        {
            return v.FullVersion().GetHashCode();
        }
    }

    public class VersionInfoComparer : IEqualityComparer<GuiVersionInfo>
    {
        public bool Equals(GuiVersionInfo v1, GuiVersionInfo v2)
        {
            return VersionExtensions.FullEquals(v1.version,v2.version);
        }

        public int GetHashCode(GuiVersionInfo v)
        {
            return v.version.FullVersion().GetHashCode();
        }
    }
}
