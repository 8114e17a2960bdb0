/*
 * Exposes an image box read-only: attributes dataset, SOP instance UID, its film box and a source
 * that writes its data.
 */
using RenbeBex.data;
using RenbeBex.net;

namespace RenbeBex.scu
{
	/// <summary>
	/// Summary description for IImageBox.
	/// </summary>
	public interface IImageBox
	{
        RenbeBex.data.Dataset ImageBoxAttributes
        {
            get;
        }

		string SopInstanceUid
		{
			get;
		}

		IFilmBox FilmBox
		{
			get;
		}

        RenbeBex.net.DataSourceI DataSource
        {
            get;
        }

        
	}
}
