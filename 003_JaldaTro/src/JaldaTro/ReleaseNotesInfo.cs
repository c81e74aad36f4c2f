/*
 * A data contract that carries an error code, an error message and a release notes path, so the
 * three can be serialized together as one result.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using JaldaTro;

namespace JaldaTro
{
    [DataContract]
    class ReleaseNotesInfo
    {
        [DataMember]
        public int errorCode { get; set; }
        [DataMember]
        public string errorMessage { get; set; }
        [DataMember]
        public string ReleaseNotesPath { get; set; }

        /// <summary>
        /// All three members are set here, and the class has no parameterless constructor.
        /// </summary>
        public ReleaseNotesInfo(int errorCode, String errorMessage, String ReleaseNotesPath)
        {
            this.errorCode = errorCode;
            this.errorMessage = errorMessage;
            this.ReleaseNotesPath = ReleaseNotesPath;
        }
    }
}
