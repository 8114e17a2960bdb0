using RenbeBex.data;
using LansaNix;

namespace RenbeBex.net
{
	/// <summary>
	/// Todos los métodos deben lanzar una excepción org.dcm4che.data.DcmServiceETX en caso de error.
	/// </summary>
    public interface IIADataSource
    {
        /// <summary>
        /// The returned monitor is IDisposable, so callers should dispose it after iterating.
        /// </summary>
        IDicomServiceMonitor Find(string callingAET, string callingIP, string calledAET, string modelUid, Dataset searchKeys);

        IDicomServiceMonitor Move(string callingAET, string callingIP, string calledAET, string pstrDestinationAET, string modelUid, Dataset searchKeys);

        /// <summary>
        /// Commit hands back the connection and the event report through out parameters.
        /// </summary>
        int Commit(string callingAET, Dataset commitRequest, out DICOMConnection connection, out Dataset nEventReportRq);
    }
}
