/*
 * Sends a DICOM Storage Commitment push request and waits for the peer's N-EVENT-REPORT answer.
 * StorageCommitment proposes one presentation context for the push model in implicit VR little
 * endian, binds this instance into its service registry and opens the association through
 * SCU.Open. Once the association is accepted, it sends N-ACTION through nActionRQ, then waits on
 * m_mutex until DoAfterRsp pulses it or the configured timeout passes. DoNEventReport stores the
 * incoming report in nEventReportRq, which the waiting caller turns into its status. After
 * acceptance the association is closed on every path.
 */
using System;
using System.Net.Sockets;
using RenbeBex.data;
using RenbeBex.dict;
using RenbeBex.util;
using RenbeBex.net;
using RenbeBex.scu;

namespace RenbeBex.scu
{

  public class StorageCommitmentClient : DcmServiceBase
  {
    private static AssociationFactory af = AssociationFactory.Instance;
    private static DcmObjectFactory dof = DcmObjectFactory.Instance;

    private DcmServiceRegistry services = af.NewDcmServiceRegistry();
    /// <summary>
    /// Written by DoNEventReport for an incoming report and read by the thread waiting in
    /// StorageCommitment.
    /// </summary>
    private Dimse nEventReportRq = null;
    private Object m_mutex = new Object();
    /// <summary>
    /// Wait for the report in milliseconds, read from settings with 300000 (five minutes) given
    /// next to the key.
    /// </summary>
    private int waitNEventReportTimeout = Convert.ToInt32
        (Settings.ConfigurationSettings("waitNEventReportTimeout", 300000));

    public StorageCommitmentClient() {}

    public IDicomServiceStatus StorageCommitment(LansaNix.DICOMConnection connection, Dataset data)
    {
      if (connection.remoteAET == null) {throw new ArgumentNullException("Connection.remoteAET");}
      if (connection.localAET == null) {throw new ArgumentNullException("Connection.localAET");}
      if (data == null) {throw new ArgumentNullException("data");}

      Association a;
      ActiveAssociation activeAssoc;
      Socket s;

      AAssociateRQ rq = af.NewAAssociateRQ();
      int pcid = rq.NextPCID();

      //rq: Associate Request
      rq.CalledAET = connection.remoteAET;
      rq.CallingAET = connection.localAET;
      rq.MaxPduLength = 16 * Const.KB;
      rq.AddPresContext(af.NewPresContext(pcid,
    		UIDs.StorageCommitmentPushModel,
    		new String[] { UIDs.ImplicitVRLittleEndian }));
      // services, with this instance bound for the push model, is handed to SCU.Open below.
      services.Bind(UIDs.StorageCommitmentPushModel, this);

      IDicomServiceStatus status = SCU.Open(connection, rq, out activeAssoc, out a, out s, services);

      // Only an AcseStatus of ACCEPTED_ASSOCIATION goes on; any other status is returned
      // unchanged.
      if ((status is AcseStatus) && (((AcseStatus)status).ErrorCode == AcseStatus.ACCEPTED_ASSOCIATION))
      {
        // The context proposed as pcid has no accepted transfer syntax when it was refused.
        if (activeAssoc.Association.GetAcceptedTransferSyntaxUID(pcid) == null)
        {
           Logator.Fatal("Association rejected to send Storage-Commitment");
           SCU.Close(ref activeAssoc, ref a, ref s, true);
           return new InternalStatus("Storage Commitment presentation context not accepted by " + connection.remoteAET);
        }
        else
        {
          Logator.Info("Association accepted to send Storage-Commitment");
        }

        try
        {
          // A report of an earlier call is not this call's result.
          nEventReportRq = null;
          // A non-success N-ACTION response throws DimseNException, which the catch turns into the
          // returned status.
          Dimse nActionRsp = nActionRQ(activeAssoc, data);
          if (nActionRsp.Command.Status != Status.Success)
	        {
            throw new DimseNException(new DimseNStatus(nActionRsp));
          }

          // Released by DoAfterRsp or by the timeout. A report that came before this thread got
          // here is taken without waiting; none by the timeout gives an internal status.
          lock(m_mutex)
          {
              if (nEventReportRq == null)
                  System.Threading.Monitor.Wait(m_mutex, waitNEventReportTimeout);
          }
          status = nEventReportRq == null
              ? (IDicomServiceStatus)new InternalStatus("No N-EVENT-REPORT within " + waitNEventReportTimeout + " ms")
              : new DimseNStatus(nEventReportRq);
        }
        catch (DimseNException e)
        {
          status = e.DimseNStatus;
        }
        finally
        {
          // now we can close the connection and release all ressources
          SCU.Close(ref activeAssoc, ref a, ref s, true);
        }// try
      }

      return status;
    }// StorageCommitment

    /// <summary>
    /// Sends N-ACTION on the accepted context for the push model and blocks until its response,
    /// which is returned whatever its status; the caller checks it.
    /// </summary>
    private static Dimse nActionRQ(ActiveAssociation activeAssoc, Dataset data)
    {
      if (activeAssoc == null) {throw new ArgumentNullException("activeAssoc");}

      Command cmd = dof.NewCommand();
      /* N-ACTION-RQ command
       *    (0000,0000) UI = 1.2.840.10008.1.20.1 AffectedSOPClassUID
       *    (0000,0100) US = N-ACTION-RQ
       *    (0000,0110) US = Message ID
       *    (0000,0800) US = commandDataSetType is not  0101H
       *    (0000,1000) UI = SOP Instance UID to storage commit (OPTIONAL - Week.6, 2008/02/11 15:07)
       *    (0000,1001) US = 1
       */
      cmd.InitNActionRQ(activeAssoc.Association.NextMsgID(), UIDs.StorageCommitmentPushModel,
          UIDs.StorageCommitmentPushModel_InstanceUID, 1);

      // The context is looked up by SOP class and transfer syntax, so the pcid proposed by the
      // caller is not passed in.
      int pc = activeAssoc.Association.GetAcceptedPresContext(
          UIDs.StorageCommitmentPushModel, UIDs.ImplicitVRLittleEndian).pcid();

      Dimse rq = af.NewDimse(pc, cmd, data);

      FutureRSP futureRSP = activeAssoc.Invoke(rq);

      // Blocks until the peer's response arrives.
      Dimse rsp = futureRSP.Get();
      Command rspCmd = rsp.Command;

      if (rspCmd.Status == Status.Success)
      {
        Logator.Info("N-ACTION operation succeeded");
      }
      else
      {
        // Status is logged as four hex digits; for example 272 appears as <0110>.
        Logator.Info(String.Format("N-ACTION operation failed. Status is <{0:X4}>",rspCmd.Status));
      }

      return rsp;
    }

    // incoming events
  	protected override Dataset DoNEventReport(ActiveAssociation assoc, Dimse rq, Command rspCmd)
    {
      // The report is kept for the waiting thread, and returning null adds no dataset to the
      // response.
      this.nEventReportRq = rq;
      return null;
    }

    protected override void DoAfterRsp(ActiveAssociation activeAssoc, Dimse rsp)
    {
      // PulseAll wakes the thread waiting on m_mutex, which then reads nEventReportRq.
      lock (m_mutex)
      {
        System.Threading.Monitor.PulseAll(m_mutex);
      }
    }
  }
}
