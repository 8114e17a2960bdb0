using System;
using System.Net.Sockets;
using LansaNix;
using RenbeBex.data;
using RenbeBex.net;
using RenbeBex.PerformanceMonitor;

namespace RenbeBex.scu
{
	/// <summary>
	/// Opens and closes associations as requestor, and sends storage commitment results.
	/// </summary>
	public sealed class SCU
	{
		private const long FAILED_SOP_SEQUENCE = 0x00081198L;
		private static readonly int RELEASE_TIMEOUT = 10000;

		private SCU() {}

		/// <summary>
		/// Connects to connection.remoteEP (from localEP when set) and negotiates rq: AcseStatus 2
		/// when accepted (the association then serves the peer's requests through services), 1
		/// when rejected, 3 when aborted; TcpIpStatus when the connection fails.
		/// </summary>
		public static IDicomServiceStatus Open(DICOMConnection connection, AAssociateRQ rq,
			out ActiveAssociation activeAssoc, out Association assoc, out Socket socket, DcmServiceRegistry services)
		{
			activeAssoc = null;
			assoc = null;
			socket = new Socket(System.Net.Sockets.AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				if (connection.localEP != null) socket.Bind(connection.localEP);
				socket.Connect(connection.remoteEP);
			}
			catch (SocketException e)
			{
				Logator.Warning("Connection to " + connection.remoteEP + " failed", e);
				socket.Close();
				socket = null;
				return new TcpIpStatus(e);
			}
			DcmMonitor.Event(DcmMonitor.Counter.OUTGOING_CONNECTIONS_STARTED);
			assoc = new Association(socket, true, null);
			PduI answer;
			try
			{
				answer = assoc.Connect(rq);
			}
			catch (Exception e)
			{
				Logator.Warning("Association to " + connection.remoteEP + " failed", e);
				assoc.Close();
				return new TcpIpStatus(e);
			}
			if (answer is AAssociateAC)
			{
				activeAssoc = new ActiveAssociation(assoc, services);
				activeAssoc.Start();
				return new AcseStatus(AcseStatus.ACCEPTED_ASSOCIATION, "Association accepted by " + rq.CalledAET);
			}
			assoc.Close();
			if (answer is AAssociateRJ)
				return new AcseStatus(AcseStatus.REJECTED_ASSOCIATION, answer.ToString());
			return new AcseStatus(AcseStatus.ABORTED_ASSOCIATION, answer == null ? "Connection closed" : answer.ToString());
		}

		/// <summary>
		/// Releases the association (or aborts it when release is false) and closes the socket.
		/// </summary>
		public static void Close(ref ActiveAssociation activeAssoc, ref Association assoc, ref Socket socket, bool release)
		{
			try
			{
				if (assoc != null && assoc.State == Association.STA6_READY_FOR_ASSOCIATION_RELEASE)
				{
					if (release) assoc.Release();
					else assoc.Abort(new AAbort(0, 0));
					if (activeAssoc != null) activeAssoc.WaitEnd(RELEASE_TIMEOUT);
				}
			}
			catch (Exception e)
			{
				Logator.Warning("Association not released", e);
			}
			finally
			{
				if (assoc != null) assoc.Close();
				else if (socket != null) socket.Close();
				activeAssoc = null;
				assoc = null;
				socket = null;
			}
		}

		/// <summary>
		/// Sends the storage commitment result as an N-EVENT-REPORT on the open association (event
		/// type 1 when every instance was committed, 2 when it holds a Failed SOP Sequence) and
		/// waits for its response.
		/// </summary>
		public static Dimse SendNEventReport(ActiveAssociation activeAssoc, int msgId, Dataset result)
		{
			Association assoc = activeAssoc.Association;
			int pcid = -1;
			foreach (PresContext pc in assoc.AAssociateRQ.ListPresContext())
				if (pc.AbstractSyntaxUID == UIDs.StorageCommitmentPushModel && assoc.GetAcceptedTransferSyntaxUID(pc.pcid()) != null)
					pcid = pc.pcid();
			if (pcid < 0) throw new InvalidOperationException("No accepted Storage Commitment presentation context");
			Command cmd = DcmObjectFactory.Instance.NewCommand().InitNEventReportRQ(msgId, UIDs.StorageCommitmentPushModel,
				UIDs.StorageCommitmentPushModel_InstanceUID, result != null && result.Contains(FAILED_SOP_SEQUENCE) ? 2 : 1);
			return activeAssoc.Invoke(AssociationFactory.Instance.NewDimse(pcid, cmd, result)).Get();
		}

		/// <summary>
		/// The same on a new association to connection (calling localAET, called remoteAET).
		/// </summary>
		public static Dimse SendNEventReport(DICOMConnection connection, int msgId, Dataset result)
		{
			AAssociateRQ rq = AssociationFactory.Instance.NewAAssociateRQ();
			rq.CallingAET = connection.localAET;
			rq.CalledAET = connection.remoteAET;
			rq.AddPresContext(AssociationFactory.Instance.NewPresContext(rq.NextPCID(), UIDs.StorageCommitmentPushModel,
				new string[] { UIDs.ImplicitVRLittleEndian }));
			ActiveAssociation activeAssoc;
			Association assoc;
			Socket socket;
			IDicomServiceStatus status = Open(connection, rq, out activeAssoc, out assoc, out socket, null);
			AcseStatus acse = status as AcseStatus;
			if (acse == null || acse.ErrorCode != AcseStatus.ACCEPTED_ASSOCIATION)
				throw new InvalidOperationException("No association for the N-EVENT-REPORT: " + status);
			try
			{
				return SendNEventReport(activeAssoc, msgId, result);
			}
			finally
			{
				Close(ref activeAssoc, ref assoc, ref socket, true);
			}
		}
	}
}
