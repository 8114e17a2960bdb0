/*
 * Exposes a film session read-only: attributes dataset, SOP instance UID, its film boxes and its
 * presentation LUT.
 */
using System.Collections;
using RenbeBex.data;

namespace RenbeBex.scu
{
	/// <summary>
	/// Summary description for IFilmSession.
	/// </summary>
	public interface IFilmSession
	{
        RenbeBex.data.Dataset FilmSessionAttributes
        {
            get;
        }

        string SopInstanceUid
        {
            get;
        }

        /// <summary>
        /// This is a non-generic enumerator, so items come out as object and must be cast.
        /// </summary>
        System.Collections.IEnumerator FilmBoxes
        {
            get;
        }

        IPresentationLut PresentationLut
        {
            get;
        }
        
        
	}
}
