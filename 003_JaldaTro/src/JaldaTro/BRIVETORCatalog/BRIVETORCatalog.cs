/*
 * Data contracts for the first catalog format and related records: products and product suites, a
 * publish request carrying a package version with its rollout settings, user details with roles
 * and a connection status, and a plain product and feature pair. Members marked [DataMember] are
 * the ones the data contract serializer reads and writes. With no explicit Name, each member is
 * keyed by its property name exactly as written, so renaming a property changes the serialized
 * name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JaldaTro.BRIVETORCatalog
{
    [DataContract]
    public class Product
    {
        [DataMember]
        public string createdUTC { get; set; }
        [DataMember]
        public string creator { get; set; }
        [DataMember]
        public string description { get; set; }
        [DataMember]
        public string displayName { get; set; }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public bool isInternal { get; set; }
        [DataMember]
        public bool isObsolete { get; set; }
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string ownerteam { get; set; }
        [DataMember]
        public string productType { get; set; }
        [DataMember]
        public string subtitle { get; set; }
        [DataMember]
        public string logo { get; set; }
        [DataMember]
        public List<Feature> features { get; set; }
    }

    /// <summary>
    /// products holds plain strings rather than Product objects, so a suite stores references
    /// instead of nesting full product records.
    /// </summary>
    [DataContract]
    public class ProductSuite
    {
        [DataMember]
        public string description { get; set; }
        [DataMember]
        public string displayName { get; set; }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public bool isInternal { get; set; }
        [DataMember]
        public bool isObsolete { get; set; }
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string ownerteam { get; set; }
        [DataMember]
        public List<string> products { get; set; }
        [DataMember]
        public string subtitle { get; set; }
    }

    /// <summary>
    /// The only constructor takes all thirteen values, so code cannot create an empty request and
    /// fill it in afterwards.
    /// </summary>
    [DataContract]
    public class PublishRequest
    {
        [DataMember]
        public string packageId { get; set; }
        [DataMember]
        public string componentVersion { get; set; }
        [DataMember]
        public string fileName { get; set; }
        [DataMember]
        public string fileSize { get; set; }
        [DataMember]
        public string releaseNote { get; set; }
        [DataMember]
        public string requester { get; set; }
        [DataMember]
        public string isrmReviewLink { get; set; }
        [DataMember]
        public string osrReviewLink { get; set; }
        [DataMember]
        public string updateLevel { get; set; }
        [DataMember]
        public string updateSchedule { get; set; }
        /// <summary>
        /// updateDeadlineUTC is a DateTime here, while PackageV2 in the V2 catalog holds the
        /// same-named value as a string.
        /// </summary>
        [DataMember]
        public DateTime updateDeadlineUTC { get; set; }
        [DataMember]
        public int notificationDuration { get; set; }
        [DataMember]
        public bool updateOfflineOnly { get; set; }

        /// <summary>
        /// Argument order differs from member order: username comes after the two review links and
        /// is stored in requester, and version is stored in componentVersion.
        /// </summary>
        public PublishRequest(string packageID, string version, string fileName, string fileSize, string releaseNote,
            string isrmReviewLink, string osrReviewLink, string username, string updateLevel, string updateSchedule,
            DateTime updateDeadlineUTC, int notificationDuration, bool updateOfflineOnly)
        {
            this.packageId = packageID;
            this.componentVersion = version;
            this.fileName = fileName;
            this.fileSize = fileSize;
            this.releaseNote = releaseNote;
            this.isrmReviewLink = isrmReviewLink;
            this.osrReviewLink = osrReviewLink;
            requester = username;
            this.updateLevel = updateLevel;
            this.updateSchedule = updateSchedule;
            this.updateDeadlineUTC = updateDeadlineUTC;
            this.notificationDuration = notificationDuration;
            this.updateOfflineOnly = updateOfflineOnly;
        }
    }

    [DataContract]
    public class UserDetails
    {
        [DataMember]
        public int partyId { get; set; }
        [DataMember]
        public List<string> roles { get; set; }
        [DataMember]
        public string username { get; set; }
        /// <summary>
        /// status has no [DataMember], so the data contract serializer neither writes nor reads it;
        /// it only holds a value inside the process.
        /// </summary>
        public ReauthStatus status { get; set; }

        /// <summary>
        /// SuccessfulConnection is also the first member of ReauthStatus and therefore its default
        /// value, so an instance created without running this constructor ends up with the same
        /// status.
        /// </summary>
        public UserDetails()
        {
            status = ReauthStatus.SuccessfulConnection;
        }
    }

    /// <summary>
    /// Not a data contract; GetDependentProductFeatures builds one for each product feature that
    /// lists a given component.
    /// </summary>
    public class ProductFeature
    {
        public string productName { get; set; }
        public string productId { get; set; }
        public string featureName { get; set; }
        public string featureId { get; set; }

        /// <summary>
        /// Arguments run product name, product id, feature name, feature id; because all four are
        /// strings, swapping the two names or the two ids still compiles.
        /// </summary>
        public ProductFeature(string productName, string productId, string featureName, string featureId)
        {
            this.productName = productName;
            this.productId = productId;
            this.featureName = featureName;
            this.featureId = featureId;
        }
    }
}
