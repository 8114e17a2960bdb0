using System;

namespace RenbeBex.net
{
	/// <summary>
	/// A connection that could not be made or that died.
	/// </summary>
	public class TcpIpStatus : IDicomServiceStatus
	{
		private readonly Exception cause;

		public TcpIpStatus(Exception cause)
		{
			this.cause = cause;
		}

		public override string ToString()
		{
			return string.Format("*** TCP/IP status *** {0}", cause == null ? "connection closed" : cause.Message);
		}
	}
}
