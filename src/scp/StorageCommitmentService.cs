using RenbeBex.data;
using RenbeBex.net;
using RenbeBex.dict;
using System.Threading;
using RenbeBex.scu;
using System;
using RenbeBex.util;
using System.Net;
using LansaNix;

namespace RenbeBex.scp {
    /// <summary>
    /// Carries the answered N-ACTION's association and message ID to the pool thread; the ID keys
    /// the properties stored in DoNAction.
    /// </summary>
    class NEventReportArgs {
        public int msgId;
        public ActiveAssociation activeAssoc;

        public NEventReportArgs(ActiveAssociation pActiveAssoc, int pMsgId) {
            activeAssoc = pActiveAssoc;
            msgId = pMsgId;
        }
    }

    /// <summary>	
    /// This class processes the StorageCommitment Operation, i.e. event 'DoNAction(...)'.
    /// It also sends a N-EVENT-REPORT when a N_ACTION has been processed.
    /// </summary>
    public class StorageCommitmentService : DcmServiceBase {
        private IIADataSource commitQuery;

        public StorageCommitmentService(IIADataSource commitQuery) {
            this.commitQuery = commitQuery;          
        }

        /// <summary>
        /// Called in response to a N-ACTION DIMSE request received from the SCU.
        /// </summary>
        protected override Dataset DoNAction(ActiveAssociation aAssoc, Dimse rq, Command rspCmd) {
            Logator.Info("Storage Commitment Request: "+rq.Dataset);
            // Check SOP Instance UID
            if (rq.Command.RequestedSOPInstanceUID != UIDs.StorageCommitmentPushModel_InstanceUID) {
                // Only the push model's well-known instance is accepted; any other instance fails
                // with status 0x0112.
                throw new DcmServiceException(0x0112);
            }
            // Check Action Type ID
            if (rq.Command.GetInt(Tags.ActionTypeID, -1) != 1) {
                // A missing Action Type ID reads as -1, so it is rejected like any value other
                // than 1.
                throw new DcmServiceException(Status.NoSuchActionType);
            }
            // Check attributes
            if (rq.Dataset.vm(Tags.TransactionUID) != 1 
                || !rq.Dataset.Contains(Tags.ReferencedSOPSequence)) {
                // Exactly one Transaction UID and a Referenced SOP Sequence are required.
                throw new DcmServiceException(0x0115);
            }
            //
            // OK now has been checked the received N_ACTION, I need to synchronously call commitQuery.Commit 
            // when I do commitQuery.Commit then I set rspCmd.
            //
            DICOMConnection conn;
            Dataset result = null;
            try {
                // A nonzero status goes into the response and nothing is stored for this message
                // ID.
                int iStatus = commitQuery.Commit(aAssoc.Association.CallingAET, rq.Dataset, out conn, out result);
                if (iStatus != 0) { // Aquí solamente si hay fallo
                    // A status outside 0..65535 makes Convert.ToUInt16 throw, which the catch
                    // below answers as a processing failure.
                    rspCmd.PutUS(Tags.Status,  Convert.ToUInt16(iStatus));
                }
                else {
                    // Keys carry the message ID so CallNEventReport, running later on another
                    // thread, finds this request's data even when several requests share the
                    // association.
                    aAssoc.Association.PutProperty("Status." + rq.Command.MessageID, iStatus);
                    aAssoc.Association.PutProperty("Result." + rq.Command.MessageID, result);
                    aAssoc.Association.PutProperty("LocalAet." + rq.Command.MessageID, conn.localAET);
                    aAssoc.Association.PutProperty("RemoteAet." + rq.Command.MessageID, conn.remoteAET);
                    aAssoc.Association.PutProperty("RemoteEP." + rq.Command.MessageID, conn.remoteEP);
                    
                    Logator.Debug("Status: "+iStatus);
                    Logator.Debug("Result: "+result);
                    Logator.Debug("LocalAet: "+conn.localAET);
                    Logator.Debug("RemoteAet: "+conn.remoteAET);
                    if (conn.remoteEP == null) {
                        Logator.Debug("RemoteEP: is null ¿?");
                    }
                    else {
                        Logator.Debug("RemoteEP: "+conn.remoteEP);
                    }                    
                }
            }
            catch (Exception e) {
                // Logged, then answered with status 0110 (processing failure), so no report follows.
                Logator.Error(e.Message, e);                
                throw new DcmServiceException(0x0110, e);
            }
            return null; // Unused. Must be null
        }

        /// <summary>
        /// A thread-safe method to support asynchronous behaviour 
        /// </summary>
        protected static void CallNEventReport(Object args)
        {
            // The report waits waitBeforeSendNEventReport milliseconds, 1000 unless configured.
            int waitBeforeSendNEventReport = Convert.ToInt32(Settings.ConfigurationSettings("waitBeforeSendNEventReport", 1000));
            Thread.Sleep(waitBeforeSendNEventReport);

            ActiveAssociation aActiveAssoc = (args as NEventReportArgs).activeAssoc;
            int iMsgId = (args as NEventReportArgs).msgId;

            Dataset result = null;
            try {
                // Read under the key DoNAction used; null if nothing was stored for this message
                // ID.
                result = (Dataset)aActiveAssoc.Association.GetProperty("Result." + iMsgId);
                // In STA6 the association is still open, so the report reuses it; otherwise a new
                // association is opened from the stored AE titles and endpoint.
                if (aActiveAssoc.Association.State ==  Association.STA6_READY_FOR_ASSOCIATION_RELEASE) {
                    Logator.Info("Active association available. Sending N-EVENT-REPORT on the same association");
                    SCU.SendNEventReport(aActiveAssoc, iMsgId, result);
                }
                else { // create new association
                    Logator.Info("No active association available. Sending N-EVENT-REPORT on new association");

                    //lee localAet y remoteAet de las variables que cargó antes y envía el efento reports                                        
                    Logator.Debug("localAET: " + (string)aActiveAssoc.Association.GetProperty("LocalAet." + iMsgId));

                    DICOMConnection conn;
                    conn.localAET = (string)aActiveAssoc.Association.GetProperty("LocalAet." + iMsgId);
                    Logator.Debug("RemoteAet: " + (string)aActiveAssoc.Association.GetProperty("RemoteAet." + iMsgId));
                    conn.remoteAET = (string)aActiveAssoc.Association.GetProperty("RemoteAet." + iMsgId);                   
                    if (aActiveAssoc.Association.GetProperty("RemoteEP." + iMsgId) == null) {
                        Logator.Debug("RemoteEP: is null ¿?");
                    } else {
                        Logator.Debug("RemoteEP: " + aActiveAssoc.Association.GetProperty("RemoteEP." + iMsgId).ToString());
                    }
                    conn.remoteEP = (IPEndPoint) aActiveAssoc.Association.GetProperty("RemoteEP." + iMsgId);
                    conn.localEP = null;
                    
                    SCU.SendNEventReport(conn, iMsgId, result);
                }
            }
            catch (System.Exception e) {
                // Failures are only logged; the report is not retried.
                Logator.Warning("Unknown server error. Sending N-EVENT-REPORT", e);                
            }
        }

        protected override void DoAfterRsp(ActiveAssociation activeAssoc, Dimse rsp)
        {
            // Only a successful N-ACTION stored the data its report is built from.
            if (rsp.Command.Status != Status.Success) return;
            // planifica la llamada para sendNEventReport
            NEventReportArgs args = new NEventReportArgs(activeAssoc, rsp.Command.MessageIDToBeingRespondedTo);
            // Queued so DoAfterRsp returns at once; the report is sent later on a pool thread,
            // keyed by the message ID this response answered.
            ThreadPool.QueueUserWorkItem(CallNEventReport, args);
        }
    }
}
