/*
 * Result objects that pair a LimeReturnCode with a result string and a success flag. The
 * server-error variant is built from a LimeServerError and always reports ServerError with
 * IsSuccess false.
 */
using System;
using System.Xml.Serialization;
using JalreRio.Net;

namespace JaldaTro
{
    public class LimeResponse
    {
        /// <summary>
        /// A response counts as null when it carries no result string, whatever its code or success
        /// flag.
        /// </summary>
        public bool IsNull => resultStr == null;

        public bool IsSuccess { get; set; }
        public LimeReturnCode resultCode { get; set; }
        public string resultStr { get; set; }

        public LimeResponse(LimeReturnCode code, String resultStr, bool isSuccess)
        {
            this.resultCode = code;
            this.resultStr = resultStr;
            this.IsSuccess = isSuccess;
        }
    }
    public class LimeServerErrorResponse : LimeResponse
    {
        public int errorid { get; set; }
        public string errorMessage { get; set; }
        public string errorDetails { get; set; }

        /// <summary>
        /// The server's error message also becomes the base result string, so IsNull is true when
        /// the server sent no message.
        /// </summary>
        public LimeServerErrorResponse(LimeServerError error) : base(LimeReturnCode.ServerError, error.errorMessage, false)
        {
            this.errorid = error.errorId;
            this.errorMessage = error.errorMessage;
            this.errorDetails = error.errorDetails;
        }
    }
}
