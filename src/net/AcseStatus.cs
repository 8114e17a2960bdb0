using System;

namespace RenbeBex.net
{
    /// <summary>
    /// AcseStatus class. It contains or supports expectin
    /// And communication errors and their resolution
    /// </summary>
    public class AcseStatus : IDicomServiceStatus
    {

        /// <summary>
        /// Rejected association Error code
        /// </summary>
        public const int REJECTED_ASSOCIATION = 1;

        /// <summary>
        /// Accepted association error code
        /// </summary>
        public const int ACCEPTED_ASSOCIATION = 2;

        /// <summary>
        /// Aborted association error code
        /// </summary>
        public const int ABORTED_ASSOCIATION = 3;

        /// <summary>
        /// Error code declaration
        /// </summary>
        private int errorCode;

        /// <summary>
        /// Error description declaration
        /// </summary>
        private String errorDescription;

        /// <summary>
        /// Default constructor that initializes the error
        /// code and description
        /// </summary>
        /// <param name="errorCode">The error code</param>
        /// <param name="errorDescription">The error description</param>
        public AcseStatus(int errorCode, String errorDescription)
        {
            // The code is stored as given and is not checked against the three constants above.
            this.errorCode = errorCode;
            this.errorDescription = errorDescription;
        }

        /// <summary>
        /// ErrorCode property
        /// </summary>
        public int ErrorCode
        {
            get
            {
                return errorCode;
            }
        }


        /// <summary>
        /// ErrorDescription property
        /// </summary>
        public String ErrorDescription
        {
            get
            {
                return errorDescription;
            }
        }

        /// <summary>
        /// String representation of the Acse Status
        /// </summary>
        /// <returns>The error code and description</returns>
        public override String ToString()
        {
            // For example, an accepted status gives "code: 2; description: ..." followed by the
            // stored text.
            return String.Format("code: {0}; description: {1}", errorCode,
                    errorDescription);
        }
    }
}
