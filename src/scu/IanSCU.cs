using System;
using System.Net.Sockets;

using LansaNix;

using RenbeBex;
using RenbeBex.data;
using RenbeBex.dict;
using RenbeBex.net;
using RenbeBex.util;

namespace RenbeBex.scu
{
    /// <summary>
    /// Provides Operations to Send an instance availability notification 
    /// to an Application Entity (AE).
    /// </summary>
    public sealed class IanSCU
    {

        /// <summary>
        /// Static Assoaciaction Factory object
        /// </summary>
        private static AssociationFactory af = AssociationFactory.Instance;
        
        /// <summary>
        /// Static DCM Object Factory object
        /// </summary>
        private static DcmObjectFactory dof = DcmObjectFactory.Instance;

        /// <summary>
        /// Default constructor for the IanSCU class
        /// </summary>        
        public IanSCU()
        {
        
        }
        
        /// <summary>
        /// Send the instance availability notification for a study
        /// to a remote AE.
        /// </summary>
        /// <param name="connection">Association connection parameters</param>
        /// <param name="study">Instance details</param>
        /// <param name="affectedSopInstanceUid">The affected SOP instance UID</param>
        public static Dimse Create(DICOMConnection connection,
                                   Study study,
                                   String affectedSopInstanceUid)
        {
            // The dataset is built before any connection is attempted, so every call gets a fresh
            // SOP instance UID inside the dataset, even when the association is later refused.
            Dataset dataset = createDataset(study);
			Association assoc;
			ActiveAssociation aassoc;
            Socket s;
            
            AAssociateRQ rq = af.NewAAssociateRQ();
            // The presentation context ID is taken before the context is added, so this same id is
            // used when offering the context and when checking its accepted transfer syntax.
            int pcid = rq.NextPCID();
            Dimse dimseRsp = null;
                        
            rq.CalledAET = connection.remoteAET;
            rq.CallingAET = connection.localAET;
            // This sets the largest PDU we are willing to receive: 16 * Const.KB.
            rq.MaxPduLength = 16 * Const.KB;

			// Only implicit VR little endian is offered, so the accepted context must use that
			// syntax.
			rq.AddPresContext(af.NewPresContext(pcid, Const.INSTANCE_AVAILABILITY_NOTIFICATION_SOP_CLASS,
                    new String[] { Const.IMPLICIT_VR_LITTLE_ENDIAN }));

			IDicomServiceStatus status = SCU.Open(connection, rq, out aassoc, out assoc,
                    out s, null);

            // Any other status type or error code skips the exchange, and the method returns null.
            if (status is AcseStatus && ((AcseStatus)status).ErrorCode == AcseStatus.ACCEPTED_ASSOCIATION)
            {
                if (aassoc.Association.GetAcceptedTransferSyntaxUID(pcid) == null)
                {
                    Logator.Fatal("Association rejected to send N-CREATE");
                    // No N-CREATE goes out on a refused context: no response, as when the
                    // association is refused.
                    SCU.Close(ref aassoc, ref assoc, ref s, true);
                    return null;
                }
                else
                    Logator.Info("Association accepted to send N-CREATE");

				
                Command nCreateRQ = dof.NewCommand();
                nCreateRQ.InitNCreateRQ(aassoc.Association.NextMsgID(),
                                        Const.INSTANCE_AVAILABILITY_NOTIFICATION_SOP_CLASS,
                                        affectedSopInstanceUid);
				
				// The accepted context is looked up again by SOP class and transfer syntax, rather
				// than reusing pcid.
				int acceptedPCID = aassoc.Association.GetAcceptedPresContext(
				    Const.INSTANCE_AVAILABILITY_NOTIFICATION_SOP_CLASS,
				    Const.IMPLICIT_VR_LITTLE_ENDIAN).pcid();
				
                Dimse nCreateRQDimse = af.NewDimse(acceptedPCID, nCreateRQ, dataset);

                FutureRSP rspN = aassoc.Invoke(nCreateRQDimse);
                
                    dimseRsp = rspN.Get();
                    Command nCreateRSP = dimseRsp.Command;
                    // A zero status means success in DICOM, and every other value is logged as a
                    // failure.
                    if (nCreateRSP.Status == Status.Success)
                    {
                        Logator.Info("N-CREATE operation succeeded");
                    }
                    else
                    {
                        // The status is shown as four hex digits, for example 0x0110 is written as
                        // <0110>.
                        Logator.Info(String.Format("N-CREATE operation failed. Status is <{0:X4}>",
                                    nCreateRSP.Status));                    
                    }

				// Send Release Request and close the Association
                SCU.Close(ref aassoc, ref assoc, ref s, true);                
            }
            // The result is null when no association or no context was accepted, and otherwise
            // it is the N-CREATE response.
            return dimseRsp;
        }

        /// <summary>
        /// Create data set
        /// </summary>
        /// <param name="study">The study</param>
        /// <returns>DICOM Dataset object</returns>
        private static Dataset createDataset(RenbeBex.data.Study study)
        {
            Dataset dataset = new Dataset();

            dataset.PutUI(Tags.SOPClassUID, RenbeBex.Const.INSTANCE_AVAILABILITY_NOTIFICATION_SOP_CLASS);            

            // These are static generator settings, so setting them here changes the UID root for
            // every later GetUID call in the process.
            QUALAROCommon.CUIDGenerator.gInstitution = "1.2.826.0.1.3680043.2.403.1";
            QUALAROCommon.CUIDGenerator.gMachine = "1";

            // The argument 64 matches the maximum length DICOM allows for a UID value.
            string uid = QUALAROCommon.CUIDGenerator.GetUID(64);

            dataset.PutUI(Tags.SOPInstanceUID, uid);                        
            // ISO_IR 100 declares Latin-1 as the character set for the text values in this
            // dataset.
            dataset.PutCS(Tags.SpecificCharacterSet, "ISO_IR 100");
            dataset.PutUI(Tags.StudyInstanceUID, study.StudyInstanceUID);

            // The series sequence is always written, so a study with no series gives an empty
            // sequence.
            SQElement referencedSeriesSequence = dataset.PutSQ(Tags.ReferencedSeriesSequence);
            //iterate through all the series
            foreach (RenbeBex.data.Series series in study.Series)
            {
                Dataset referencedSeriesSequenceDS = new Dataset(); //each item in the referenced series sequence
                referencedSeriesSequenceDS.PutUI(Tags.SeriesInstanceUID, series.SeriesInstanceUID);                
                
                // create the reference SOP Sequence
                SQElement referencedSOPSequence = referencedSeriesSequenceDS.PutSQ(Tags.ReferencedSOPSequence);
                
                 // iterate through all the instances in the series
                 foreach (RenbeBex.data.InstanceIAN instanceIN in series.Instances)
                 {
                     //create a new dataset to hold the instance's info.
                     Dataset referencedSOPDS = new Dataset();
                     
                     referencedSOPDS.PutUI(Tags.SOPClassUID, instanceIN.SopClassUID);
                     referencedSOPDS.PutUI(Tags.SOPInstanceUID, instanceIN.SopInstanceUID);
                     // The enum value's ToString text is stored as a code string, so the member
                     // names must be valid InstanceAvailability terms.
                     referencedSOPDS.PutCS(Tags.InstanceAvailability, instanceIN.InsAvailability.ToString());
                     referencedSOPDS.PutAE(Tags.RetrieveAETitle, instanceIN.RetrieveAETitle);
                 
                     //add the datset to the seuqences
                     referencedSOPSequence.AddItem(referencedSOPDS);
                 }

                //-- add the series dataset to the sequence.
                referencedSeriesSequence.AddItem(referencedSeriesSequenceDS);
            }

            return dataset;
        }
    }        
}
