/*
 * Answers C-FIND and C-MOVE requests by passing the caller's AE titles, remote endpoint, SOP class
 * and request dataset to an injected IIADataSource. The IDicomServiceMonitor it returns is wrapped
 * in a QrMultiDimseRsp. Each handler also times the data source call and logs how long it took.
 */
using RenbeBex.net;
using RenbeBex.dict;
using RenbeBex.util;
using RenbeBex.data;
using System;
using System.Text;

namespace RenbeBex.scp {
    /// <summary>
    /// 说明：该类通过调用影像查询接口获得影像查询信息，并在响应消息发送应用实体主机查看影像结果。
    /// </summary>
    public class WlmService : DcmServiceBase {
        private IIADataSource queryLocal = null; 
        protected DcmParserFactory parserFact = DcmParserFactory.Instance;

        //成功状态
        const int SUCCESS = 0x0000;
        const int PROCESSING_FAILURE = 0x0101;
        const int CLASS_INSTANCE_CONFLICT = 0x0119;
        const int MISSING_UID = 0xA900;
        const int MISMATCH_UID = 0xA901;
        const int CANNOT_UNDERSTAND = 0xC000;

        /// <summary>
        /// The data source is stored as given, and both handlers call it without a null check.
        /// </summary>
        public WlmService(IIADataSource queryLocal)    {
            this.queryLocal = queryLocal;
        }

        protected override MultiDimseRsp DoCFind(ActiveAssociation assoc, Dimse rq, Command rspCmd) {
			// The start time is taken before the request logging, so the logged duration also
			// includes those Info calls.
			DateTime startTime = DateTime.Now;
            Logator.Info("WlmService.DoCFind()");
			Logator.Info( "rq = " + rq.ToString() );
			Logator.Info( "rq.TransferSyntaxUID = " + rq.TransferSyntaxUID );
			// Arguments go in the order calling AET, remote endpoint as text, called AET, SOP
			// class UID, dataset. The data source relies on that position, not on names.
			IDicomServiceMonitor find = queryLocal.Find(assoc.Association.CallingAET,
			                           assoc.Association.RemoteEndPoint.ToString(),
			                           assoc.Association.CalledAET,
									   rq.Command.AffectedSOPClassUID,
			                           rq.Dataset);
			DateTime endTime = DateTime.Now;
			TimeSpan differenceTime = endTime - startTime;
			Logator.Info( string.Format( "queryLocal.Find call took {0}",differenceTime.ToString()));
			// C-FIND and C-MOVE results both go out through QrMultiDimseRsp.
			return new QrMultiDimseRsp( find );
        }

        protected override MultiDimseRsp DoCMove(ActiveAssociation assoc, Dimse rq,Command rspCmd) {
			DateTime startTime = DateTime.Now;
			// The move destination AE title is read from the request command, not the dataset. It
			// is passed between the called AET and the SOP class UID.
			IDicomServiceMonitor move = queryLocal.Move( assoc.Association.CallingAET,
				assoc.Association.RemoteEndPoint.ToString(),
				assoc.Association.CalledAET, 
				rq.Command.GetString(Tags.MoveDestination),
			    rq.Command.AffectedSOPClassUID,
			    rq.Dataset );
			DateTime endTime = DateTime.Now;
			TimeSpan differenceTime = endTime - startTime;
			Logator.Info( string.Format( "queryLocal.Move call took {0}",differenceTime.ToString()));
			return new QrMultiDimseRsp( move );
        }
    }
}
