using RenbeBex.data;
using RenbeBex.net;

namespace RenbeBex.scp
{
	/// <summary>
	/// Modality Performed Procedure Step SCP: N-CREATE and N-SET go to the data source, whose
	/// result is the response status.
	/// </summary>
	public class MPPSService : DcmServiceBase
	{
		private readonly IPPSDataSource source;

		public MPPSService(IPPSDataSource source)
		{
			this.source = source;
		}

		protected override Dataset DoNCreate(ActiveAssociation assoc, Dimse rq, Command rspCmd)
		{
			Association a = assoc.Association;
			rspCmd.PutUS(Tags.Status, source.Create(a.CallingAET, a.RemoteEndPoint.ToString(), a.CalledAET,
				rq.Command.AffectedSOPInstanceUID, rq.Dataset));
			return null;
		}

		protected override Dataset DoNSet(ActiveAssociation assoc, Dimse rq, Command rspCmd)
		{
			Association a = assoc.Association;
			rspCmd.PutUS(Tags.Status, source.Set(a.CallingAET, a.RemoteEndPoint.ToString(), a.CalledAET,
				rq.Command.RequestedSOPInstanceUID, rq.Dataset));
			return null;
		}
	}
}
