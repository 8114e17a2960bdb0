using System;

namespace RenbeBex.data
{
	/// <summary>
	/// Describes a DICOM value exception.
	/// </summary>
	public class DcmValueException : System.IO.IOException
	{
		/// <summary>
		/// Derives from IOException, so handlers that catch IOException also catch value errors.
		/// </summary>
		public DcmValueException() {}
	
		public DcmValueException(string msg) : base(msg) {}

		public DcmValueException(string msg, Exception cause)
			: base(msg, cause) {}
	}; // end class DcmValueException
}; // namespace data
