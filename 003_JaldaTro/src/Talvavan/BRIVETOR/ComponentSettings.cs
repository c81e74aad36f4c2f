/*
 * Holds one component's name, allowed version range, installed version, install option and
 * embedded-file details, all set through the constructor and still publicly settable afterwards.
 */
using System;

namespace Talvavan.BRIVETOR
{
    public class ComponentSettings
    {
        public string componentName { get; set; }  
        public Version minVersion { get; set; }
        public Version maxVersion { get; set; }
        public Version installedVersion { get; set; }
        public JaldaTro.Constants.componentInstallOptions installOption { get; set; }
        public bool isEmbed{ get; set; }
        public string embedFileName { get; set; }
        /// <summary>
        /// Stores each argument as given, with no check that minVersion is at most maxVersion or
        /// that embedFileName is set when isEmbed is true.
        /// </summary>
        public ComponentSettings(
            string componentName,
            Version minVersion,
            Version maxVersion,
            Version installedVersion,
            JaldaTro.Constants.componentInstallOptions installOption,
            bool isEmbed,
            string embedFileName)
        {
            this.componentName = componentName;
            this.minVersion = minVersion;
            this.maxVersion = maxVersion;
            this.installedVersion = installedVersion;
            this.installOption = installOption;
            this.isEmbed = isEmbed;
            this.embedFileName = embedFileName;
        }
    }
}
