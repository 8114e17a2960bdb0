using System.IO;

namespace RenbeBex.net
{
	/// <summary>
	/// Summary description for PduI.
	/// </summary>
	public interface PduI 
	{
        void WriteTo(Stream outs);
        /// <summary>
        /// verbose selects between a short and a detailed textual form.
        /// </summary>
        string ToString(bool verbose);
    }
}
