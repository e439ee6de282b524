using System;

namespace Quanedex.Common.OSTC.V2_5
{
    /// <summary>
    /// The trust centre refused a request. <see cref="ErrorCode"/> is its error code.
    /// </summary>
    public class OSTCException : Exception
    {
        public const string InBearbeitung = "InBearbeitung";

        public OSTCException(string message, string errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; }

        /// <summary>
        /// The application is known but its certificate is not issued yet.
        /// </summary>
        public bool IstZertifikatInBearbeitung => ErrorCode == InBearbeitung;
    }
}
