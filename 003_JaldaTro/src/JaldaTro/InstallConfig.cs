/*
 * Holds install options read by DataContract serialization: six properties marked DataMember are
 * read and written, while the two name-to-version dictionaries are not.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JaldaTro
{
    [DataContract]
    internal class InstallConfig
    {
        [DataMember]
        public List<string> PreInstallChecks { get; set; }
        [DataMember]
        public string CustomInstallPath { get; set; }
        [DataMember]
        public Boolean NoAppendVersion { get; set; }
        [DataMember]
        public List<string> Dependencies { get; set; }
        [DataMember]
        public List<string> Addons { get; set; }
        [DataMember]
        public Boolean InstallCheckedAddons { get; set; }
        /// <summary>
        /// Not marked DataMember, so these stay null after deserialization and must be filled in
        /// code.
        /// </summary>
        public Dictionary<string, string> DependenciesNameVersion { get; set; }
        public Dictionary<string, string> AddonsNameVersion { get; set; }
        /// <summary>
        /// DataContractSerializer does not run constructors, so these defaults apply only to
        /// instances created with new.
        /// </summary>
        public InstallConfig()
        {
            CustomInstallPath = string.Empty;
            NoAppendVersion = false;
            PreInstallChecks = null;
            Dependencies = null;
            Addons = null;
            InstallCheckedAddons = false;
        }

    }
}
