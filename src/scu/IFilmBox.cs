/*
 * Exposes a film box read-only: attributes dataset, SOP instance UID, an enumerator of image boxes
 * and its film session.
 */
using RenbeBex.data;

namespace RenbeBex.scu
{
	/// <summary>
	/// Summary description for IFilmBox.
	/// </summary>
	public interface IFilmBox
	{
        RenbeBex.data.Dataset FilmBoxAttributes
        {
            get;
        }

		string SopInstanceUid
		{
			get;
		}

        System.Collections.IEnumerator ImageBoxes
		{
			get;
		}

        IFilmSession FilmSession
		{
			get;
		}

        
	}		
}
