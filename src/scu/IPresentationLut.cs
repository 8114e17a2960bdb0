/*
 * Exposes a presentation LUT read-only: its attributes dataset and its SOP instance UID.
 */
using RenbeBex.data;

namespace RenbeBex.scu
{
	/// <summary>
	/// Summary description for IPresentationLut.
	/// </summary>
	public interface IPresentationLut
	{
        RenbeBex.data.Dataset PresentationLutAttributes
        {
            get;
        }

        string SopInstanceUid
        {
            get;
        }

        
	}
}
