using System;
namespace RenbeBex.net
{
    /// <summary>
    /// this class wraps a DimseNStatus into a .NET exception
    /// </summary>
    public class DimseNException : Exception
    {
        private DimseNStatus dimseNStatus;

        public DimseNStatus DimseNStatus
        {
            get
            {
                return dimseNStatus;
            }
        }

        /// <summary>
        /// The status is held without a message, so Exception.Message stays the default text. Read
        /// DimseNStatus for the details.
        /// </summary>
        public DimseNException(DimseNStatus dimseNStatus)
        {
            this.dimseNStatus = dimseNStatus;
        }
    }
}
