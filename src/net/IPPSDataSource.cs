using RenbeBex.data;

namespace RenbeBex.net
{
	/// <summary>
	/// Todos los métodos deben lanzar una RenbeBex.DcmServiceException en caso de error.
	/// </summary>
    public interface IPPSDataSource
    {
        /// <summary>
        /// Both methods identify the instance by its affected SOP instance UID and return an int.
        /// </summary>
        int Create(string callingAET, string callingIP, string calledAET, string affectedSopInstanceUid, Dataset ds);

        int Set(string callingAET, string callingIP, string calledAET, string affectedSopInstanceUid, Dataset ds);
    }
}
