/*
 * Sends MPPS N-CREATE and N-SET requests as a service class user, each over its own association.
 * The dataset overloads propose a single MPPS presentation context with implicit VR little endian
 * and open the association through SCU.Open. They then send one request, take the response from
 * the future that Invoke returns, and close the association. The filename overloads check that
 * both AE titles are set, load the file header into a Dataset and delegate. The two static
 * factories are shared by every call, and the class keeps no other state.
 */
using System;
using System.Net.Sockets;
using RenbeBex.data;
using RenbeBex.dict;
using RenbeBex.net;

namespace RenbeBex.scu {
    public sealed class MppsSCU {
        private static AssociationFactory af = AssociationFactory.Instance;
        private static DcmObjectFactory dof = DcmObjectFactory.Instance;

        /// <summary>
        /// Create MPPS
        /// </summary>
        /// <param name="connection">
        /// contains callingAE, calledAET
        /// </param>
        /// <param name="ds"></param>
        /// <param name="affectedSopInstanceUid"></param>
        /// <returns></returns>
		public static Dimse Create(LansaNix.DICOMConnection connection, Dataset ds, string affectedSopInstanceUid)
        {
            // A fresh request is built on each call. The PCID from NextPCID is the one proposed
            // here and the one checked for acceptance below.
            AAssociateRQ assocRQ = af.NewAAssociateRQ();
            int pcid = assocRQ.NextPCID();
            Dimse rspDimse = null;
            assocRQ.CalledAET = connection.remoteAET;
            assocRQ.CallingAET = connection.localAET;
            assocRQ.MaxPduLength = 16 * Const.KB;
            // Only one transfer syntax is offered, so an accepted context can only be implicit VR
            // little endian. The GetAcceptedPresContext lookup below depends on that.
            assocRQ.AddPresContext(af.NewPresContext(pcid, UIDs.ModalityPerformedProcedureStep, new string[] { UIDs.ImplicitVRLittleEndian }));
            ActiveAssociation active;
            Association assoc;
            Socket s;
            // rspDimse stays null unless SCU.Open returns an AcseStatus with ErrorCode 2 and the
            // context is accepted. Callers must treat null as no response received.
            IDicomServiceStatus status = SCU.Open(connection, assocRQ, out active, out assoc, out s, null);
            if ((status is AcseStatus) &&
                    (((AcseStatus)status).ErrorCode == AcseStatus.ACCEPTED_ASSOCIATION)) {
                // An accepted association can still refuse this context. A null transfer syntax
                // for the proposed PCID means refusal, so the association is closed before null is
                // returned.
                if (active.Association.GetAcceptedTransferSyntaxUID(pcid) == null) {
                    Logator.Fatal("Association rejected to send N-CREATE");
                    SCU.Close(ref active, ref assoc, ref s, true);
                    return null;
                } else {
                    Logator.Info("Association accepted to send N-CREATE");
                }
                Command command = dof.NewCommand();
				// The message ID comes from the open association, so the command can only be built
				// after SCU.Open has succeeded.
				command.InitNCreateRQ(active.Association.NextMsgID(), UIDs.ModalityPerformedProcedureStep, affectedSopInstanceUid);
                // The context is looked up again by abstract and transfer syntax. Calling pcid()
                // on the result assumes acceptance, which the check above has already confirmed.
                int acceptedPCID = active.Association.GetAcceptedPresContext(UIDs.ModalityPerformedProcedureStep,
                        UIDs.ImplicitVRLittleEndian).pcid();
                Dimse rqDimse = af.NewDimse(acceptedPCID, command, ds);
                FutureRSP future = active.Invoke(rqDimse);
                rspDimse = future.Get();
                Command rspCmd = rspDimse.Command;
                // A failed status is only logged, and the response is still returned. {0:X4}
                // prints the status as four hex digits, so 0x0110 logs as <0110>.
                if (rspCmd.Status == Status.Success) {
                    Logator.Info("N-CREATE operation succeeded");
                } else {
                    Logator.Info(string.Format(
                            "N-CREATE operation failed. Status is <{0:X4}>", rspCmd.Status));
                }
                // The close happens on both the success and the failure log paths, after the
                // response has been read.
                SCU.Close(ref active, ref assoc, ref s, true);
            }
            // Null means no usable association. Otherwise the caller gets the peer's response and
            // must check its status itself.
            return rspDimse;
        }

        /// <summary>
        /// Create
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="filename"></param>
        /// <param name="affectedSopInstanceUid"></param>
        /// <returns></returns>
		public static Dimse Create(LansaNix.DICOMConnection connection, string filename, string affectedSopInstanceUid) {
            // The AE title checks exist only in the filename overloads. The dataset overloads copy
            // the titles into the request unchecked.
            if (connection.remoteAET == null)
                throw new ArgumentNullException("Connection.remoteAET");
            if (connection.localAET == null)
                throw new ArgumentNullException("Connection.localAET");                
            // The dataset comes from FFormat.LoadHeader, and the dataset overload then does all of
            // the network work.
            Dataset ds = FFormat.LoadHeader(filename);			
			return Create(connection, ds, affectedSopInstanceUid);
        }

        /// <summary>
        /// Set MPPS
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="ds"></param>
        /// <returns></returns>
        public static Dimse Set(LansaNix.DICOMConnection connection, Dataset ds, string affectedSopInstanceUid)
        {
            // Follows the same sequence as the dataset Create overload, except for the command
            // type and the log text. Any change to association setup belongs in both.
            AAssociateRQ assocRQ = af.NewAAssociateRQ();
            int pcid = assocRQ.NextPCID();
            Dimse rspDimse = null;			
            assocRQ.CalledAET = connection.remoteAET;
			assocRQ.CallingAET = connection.localAET;
            assocRQ.MaxPduLength = 16 * Const.KB;
            assocRQ.AddPresContext(af.NewPresContext(pcid,
				UIDs.ModalityPerformedProcedureStep, new string[] { UIDs.ImplicitVRLittleEndian }));            
			ActiveAssociation active;
            Association assoc;
            Socket s;
            // rspDimse stays null unless SCU.Open returns an AcseStatus with ErrorCode 2 and the
            // context is accepted.
            IDicomServiceStatus status = SCU.Open(connection, assocRQ, out active, out assoc, out s, null);
            if ((status is AcseStatus) &&
                    (((AcseStatus)status).ErrorCode == AcseStatus.ACCEPTED_ASSOCIATION)) {
                if (active.Association.GetAcceptedTransferSyntaxUID(pcid) == null) {
                    Logator.Fatal("Association rejected to send N-SET");
                    SCU.Close(ref active, ref assoc, ref s, true);
                    return null;
                } else {
                    Logator.Info("Association accepted to send N-SET");
                }
                Command command = dof.NewCommand();
                // Built with the same message-ID source and SOP class as N-CREATE, with
                // affectedSopInstanceUid naming the MPPS instance to update.
                command.InitNSetRQ(active.Association.NextMsgID(), UIDs.ModalityPerformedProcedureStep, affectedSopInstanceUid);
                int acceptedPCID = active.Association.GetAcceptedPresContext(UIDs.ModalityPerformedProcedureStep,
                        UIDs.ImplicitVRLittleEndian).pcid();
                Dimse rqDimse = af.NewDimse(acceptedPCID, command, ds);
                FutureRSP future = active.Invoke(rqDimse);
                rspDimse = future.Get();
                Command rspCmd = rspDimse.Command;
                if (rspCmd.Status == Status.Success) {
                    Logator.Info("N-SET operation succeeded");
                } else {
                    Logator.Info(string.Format(
                            "N-SET operation failed. Status is <{0:X4}>", rspCmd.Status));
                }
                SCU.Close(ref active, ref assoc, ref s, true);
            }
            return rspDimse;
        }

        /// <summary>
        /// Set MPPS.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="filename"></param>
        /// <param name="affectedSopInstanceUid"></param>
        /// <returns></returns>
        public static Dimse Set(LansaNix.DICOMConnection connection, string filename, string affectedSopInstanceUid) {
            // Same AE title checks and header loading as the filename Create overload, delegating
            // to the dataset Set.
            if (connection.remoteAET == null)
                throw new ArgumentNullException("Connection.remoteAET");
            if (connection.localAET == null)
                throw new ArgumentNullException("Connection.localAET");           
			Dataset ds = FFormat.LoadHeader(filename);
            return Set(connection, ds, affectedSopInstanceUid);
        }
    }
}
