/*
 * Answers DICOM C-FIND and C-MOVE requests by passing the association's calling and called AE
 * titles, the remote endpoint text, the affected SOP class UID and the request dataset to the
 * IIADataSource given at construction. Each call is timed with DateTime.Now and its duration is
 * logged. The monitor it returns is wrapped in a QrMultiDimseRsp and handed back to the base class
 * as the multi-response result.
 */
using System;

using RenbeBex.data;
using RenbeBex.net;

namespace RenbeBex.scp
{
    public class QRService : DcmServiceBase
    {
        private const int SUCCESS = 0x0000;

        private const int PROCESSING_FAILURE = 0x0101;

        private const int CLASS_INSTANCE_CONFLICT = 0x0119;

        /** DIMSE_ERROR_StatusCode.MISSING_UID. */
        private const int MISSING_UID = 0xA900;

        /** DIMSE_ERROR_StatusCode.MISMATCH_UID. */
        private const int MISMATCH_UID = 0xA901;

        private const int CANNOT_UNDERSTAND = 0xC000;

        private IIADataSource queryLocal = null;
        /// <summary>
        /// Protected, so subclasses can use the same shared parser factory instance.
        /// </summary>
        protected DcmParserFactory parserFact = DcmParserFactory.Instance;

        /// <summary>
        /// DoCFind and DoCMove both call into this source, so it must be a usable instance before
        /// any request arrives.
        /// </summary>
        public QRService(IIADataSource queryLocal)
        {
            this.queryLocal = queryLocal;
        }

        /// <summary>
        /// Logs the request and its transfer syntax, then times the Find call. The elapsed TimeSpan
        /// is logged in its default text form, so a 15 ms call appears as 00:00:00.0150000.
        /// </summary>
        protected override DcmServiceBase.MultiDimseRsp DoCFind(ActiveAssociation assoc, Dimse rq, Command rspCmd)
        {
            Logator.Info("QRService.DoCFind()");
            Logator.Info("rq = " + rq.ToString());
            Logator.Info("rq.TransferSyntaxUID = " + rq.TransferSyntaxUID);
            DateTime t0 = DateTime.Now;
            IDicomServiceMonitor monitor = queryLocal.Find(
                                                assoc.Association.CallingAET,
                                                assoc.Association.RemoteEndPoint.ToString(),
                                                assoc.Association.CalledAET,
                                                rq.Command.AffectedSOPClassUID,
                                                rq.Dataset);
            DateTime t1 = DateTime.Now;
            TimeSpan d = t1 - t0;
            Logator.Info(string.Format("queryLocal.Find call took {0}", d.ToString()));
            return new QrMultiDimseRsp(monitor);
        }

        /// <summary>
        /// Follows the same pattern as DoCFind, but also passes the Move Destination value read
        /// from the request command, placed before the SOP class UID in the argument list.
        /// </summary>
        protected override DcmServiceBase.MultiDimseRsp DoCMove(ActiveAssociation assoc, Dimse rq, Command rspCmd)
        {
            DateTime t0 = DateTime.Now;
            IDicomServiceMonitor monitor = queryLocal.Move(
                                                assoc.Association.CallingAET,
                                                assoc.Association.RemoteEndPoint.ToString(),
                                                assoc.Association.CalledAET,
                                                rq.Command.GetString(Tags.MoveDestination),
                                                rq.Command.AffectedSOPClassUID,
                                                rq.Dataset);
            DateTime t1 = DateTime.Now;
            TimeSpan d = t1 - t0;
            Logator.Info(string.Format("queryLocal.Move call took {0}", d.ToString()));
            return new QrMultiDimseRsp(monitor);
        }
    }
}
