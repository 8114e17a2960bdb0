using System.IO;

namespace RenbeBex.net
{
	/// <summary>
	/// Summary description for DataSourceI.
	/// </summary>
	public interface DataSourceI
	{
        /// <summary>
        /// tsUID names the transfer syntax to encode in when writing to outs.
        /// </summary>
        void WriteTo(Stream outs, string tsUID);
    }
}
