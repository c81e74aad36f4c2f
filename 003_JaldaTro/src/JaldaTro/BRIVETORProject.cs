using System;
using System.Collections.Generic;

namespace JaldaTro
{
    /// <summary>
    /// A collection of packages that compose a product or subproduct for deployment
    /// </summary>
    public class BRIVETORProject
    {
        /// <summary>
        /// The GUID of this project
        /// </summary>
        public Guid GUID;
        /// <summary>
        /// A name to identify this project
        /// </summary>
        public string Name;
        /// <summary>
        /// The description of this project
        /// </summary>
        public string Description;

        /// <summary>
        /// The name of the tool used to create this project
        /// </summary>
        public string CreatorTool;
        /// <summary>
        /// The version of the tool used
        /// </summary>
        public string ToolVersion;

        /// <summary>
        /// The version of this project
        /// </summary>
        public string ProjectVersion;

        /// <summary>
        /// The name of the user that created this project
        /// </summary>
        public string Creator;
        /// <summary>
        /// The date of creation (UTC)
        /// </summary>
        public DateTime CreatedUTC;

        /// <summary>
        /// The name of the user that last edited this project
        /// </summary>
        public string LastEditor;
        /// <summary>
        /// The last time this project was edited (UTC)
        /// </summary>
        public DateTime LastEditedUTC;
        
        /// <summary>
        /// The list of components in this project
        /// </summary>
        public List<BRIVETORPackage> BRIVETORPackages;

        public BRIVETORProject()
        {
            this.GUID = Guid.NewGuid();
            this.CreatedUTC = this.LastEditedUTC = DateTime.UtcNow;
            this.Creator = this.LastEditor = Environment.UserDomainName + @"\" + OSEnvironment.UserName;
            this.ProjectVersion = "1.0.0.0";

            BRIVETORPackages = new List<BRIVETORPackage>();
        }
    }
}
