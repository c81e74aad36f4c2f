using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using JaldaTro.BRIVETORCatalog;

namespace JaldaTro.BRIVETORCatalog
{
    /// <summary>
    /// Per-package entry of a component. version must be parsable by Version, or lookups that parse
    /// it fail.
    /// </summary>
    [DataContract]
    public class PackageComponent
    {
        [DataMember]
        public string componentId { get; set; }

        [DataMember]
        public string componentType { get; set; }

        [DataMember]
        public string createdUTC { get; set; }

        [DataMember]
        public string creator { get; set; }

        [DataMember]
        public List<string> fileTokens { get; set; }

        [DataMember]
        public List<PackageFile> files { get; set; }

        [DataMember]
        public string releaseNote { get; set; }

        [DataMember]
        public string totalSize { get; set; }

        /// <summary>
        /// Enum name text, parsed case-sensitively. Null marks a catalog without the latest fields.
        /// </summary>
        [DataMember]
        public string updateLevel { get; set; }

        [DataMember]
        public string version { get; set; }

        /// <summary>
        /// The update schedule enum of an update. setting anytime allows an update to happen anytime suiting the user settings, see <see cref="UpdateSchedule"/>
        /// </summary>
        [DataMember]
        public string updateSchedule { get; set; }

        /// <summary>
        /// Update deadline date and time in UTC
        /// </summary>
        [DataMember]
        public DateTime updateDeadlineUTC { get; set; }


        /// <summary>
        /// Notification duration for the update
        /// </summary>
        [DataMember]
        public int notificationDuration { get; set; }
        
        /// <summary>
        /// Update meant for offline install only
        /// </summary>
        [DataMember]
        public bool updateOfflineOnly { get; set; }

    }
}
