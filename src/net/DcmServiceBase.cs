/*
 * Turns each incoming DIMSE request into one or more responses on the same presentation context.
 * The public entry points route to Single, which sends one response, or Multiple, which keeps
 * asking a MultiDimseRsp for pending responses; both start from a response command made from the
 * request and let a DcmServiceException thrown by the handler write its status instead. Respond
 * sends every response and then calls DoAfterRsp. Handlers not overridden throw with the
 * instance's refusal status.
 */
using System;
using RenbeBex.data;
using RenbeBex.dict;

namespace RenbeBex.net
{
	/// <summary>
	/// Answers each DIMSE request (PS3.7): the Do... method of the request makes the response;
	/// a DcmServiceException it throws sets the response status, and DoAfterRsp runs once the
	/// response went out. Requests a subclass does not serve are refused.
	/// </summary>
	public class DcmServiceBase : DcmServiceI
	{
		public static readonly DcmServiceBase VERIFICATION_SCP = new VerificationSCP();
		public static readonly DcmServiceBase NO_SUCH_SOP_CLASS_SCP = new DcmServiceBase(Status.NoSuchSOPClass);

		/// <summary>
		/// The source of the pending responses of a C-FIND or C-MOVE.
		/// </summary>
		public interface MultiDimseRsp
		{
			/// <summary>
			/// Fills the next response's command (its status decides whether more follow) and
			/// returns its data set, or null.
			/// </summary>
			Dataset next(ActiveAssociation assoc, Dimse rq, Command rspCmd);
			void release();
			DimseListenerI CancelListener { get; }
		}

		/// <summary>
		/// Status for requests the instance does not serve: Unrecognized Operation by default, No
		/// Such SOP Class for NO_SUCH_SOP_CLASS_SCP.
		/// </summary>
		private readonly int refusal;

		public DcmServiceBase() : this(Status.UnrecognizedOperation) {}

		private DcmServiceBase(int refusal)
		{
			this.refusal = refusal;
		}

		#region what subclasses serve

		protected virtual void DoCEcho(ActiveAssociation assoc, Dimse rq, Command rspCmd)
		{
			throw new DcmServiceException(refusal);
		}

		protected virtual MultiDimseRsp DoCFind(ActiveAssociation assoc, Dimse rq, Command rspCmd)
		{
			throw new DcmServiceException(refusal);
		}

		protected virtual MultiDimseRsp DoCMove(ActiveAssociation assoc, Dimse rq, Command rspCmd)
		{
			throw new DcmServiceException(refusal);
		}

		protected virtual Dataset DoNCreate(ActiveAssociation assoc, Dimse rq, Command rspCmd)
		{
			throw new DcmServiceException(refusal);
		}

		protected virtual Dataset DoNSet(ActiveAssociation assoc, Dimse rq, Command rspCmd)
		{
			throw new DcmServiceException(refusal);
		}

		protected virtual Dataset DoNGet(ActiveAssociation assoc, Dimse rq, Command rspCmd)
		{
			throw new DcmServiceException(refusal);
		}

		protected virtual Dataset DoNDelete(ActiveAssociation assoc, Dimse rq, Command rspCmd)
		{
			throw new DcmServiceException(refusal);
		}

		protected virtual Dataset DoNAction(ActiveAssociation assoc, Dimse rq, Command rspCmd)
		{
			throw new DcmServiceException(refusal);
		}

		protected virtual Dataset DoNEventReport(ActiveAssociation assoc, Dimse rq, Command rspCmd)
		{
			throw new DcmServiceException(refusal);
		}

		/// <summary>
		/// Runs after each response was sent.
		/// </summary>
		protected virtual void DoAfterRsp(ActiveAssociation assoc, Dimse rsp)
		{
		}

		#endregion

		#region DcmServiceI

		/// <summary>
		/// C-STORE and C-GET have no overridable handler here, so they are always refused.
		/// </summary>
		public void c_store(ActiveAssociation assoc, Dimse rq) { Single(assoc, rq, (a, r, c) => { throw new DcmServiceException(refusal); }); }
		public void c_get(ActiveAssociation assoc, Dimse rq) { Single(assoc, rq, (a, r, c) => { throw new DcmServiceException(refusal); }); }
		public void c_echo(ActiveAssociation assoc, Dimse rq) { Single(assoc, rq, (a, r, c) => { DoCEcho(a, r, c); return null; }); }
		public void c_find(ActiveAssociation assoc, Dimse rq) { Multiple(assoc, rq, DoCFind); }
		public void c_move(ActiveAssociation assoc, Dimse rq) { Multiple(assoc, rq, DoCMove); }
		public void n_create(ActiveAssociation assoc, Dimse rq) { Single(assoc, rq, DoNCreate); }
		public void n_set(ActiveAssociation assoc, Dimse rq) { Single(assoc, rq, DoNSet); }
		public void n_get(ActiveAssociation assoc, Dimse rq) { Single(assoc, rq, DoNGet); }
		public void n_delete(ActiveAssociation assoc, Dimse rq) { Single(assoc, rq, DoNDelete); }
		/// <summary>
		/// N-ACTION and N-EVENT-REPORT echo the request's Action or Event Type ID into the response
		/// when the request carries it.
		/// </summary>
		public void n_action(ActiveAssociation assoc, Dimse rq) { Single(assoc, rq, DoNAction, Tags.ActionTypeID); }
		public void n_event_report(ActiveAssociation assoc, Dimse rq) { Single(assoc, rq, DoNEventReport, Tags.EventTypeID); }

		#endregion

		private void Single(ActiveAssociation assoc, Dimse rq, Func<ActiveAssociation, Dimse, Command, Dataset> serve, long typeTag = 0)
		{
			Command rspCmd = DcmObjectFactory.Instance.NewCommand().InitRSP(rq.Command);
			if (typeTag != 0 && rq.Command.Contains(typeTag))
				rspCmd.PutUS(typeTag, rq.Command.GetInteger(typeTag));
			Dataset ds;
			try
			{
				ds = serve(assoc, rq, rspCmd);
			}
			catch (DcmServiceException e)
			{
				// On refusal the response carries only the status, no data set.
				e.WriteTo(rspCmd);
				ds = null;
			}
			Respond(assoc, rq, rspCmd, ds);
		}

		/// <summary>
		/// Pending responses from the MultiDimseRsp until a final status, then its release.
		/// </summary>
		private void Multiple(ActiveAssociation assoc, Dimse rq, Func<ActiveAssociation, Dimse, Command, MultiDimseRsp> serve)
		{
			Command rspCmd = DcmObjectFactory.Instance.NewCommand().InitRSP(rq.Command);
			MultiDimseRsp rsp;
			try
			{
				// If the handler throws, nothing was registered, so release is not called.
				rsp = serve(assoc, rq, rspCmd);
			}
			catch (DcmServiceException e)
			{
				e.WriteTo(rspCmd);
				Respond(assoc, rq, rspCmd, null);
				return;
			}
			int msgId = rq.Command.MessageID;
			// Registered by message ID so a cancel request for this ID reaches the handler while
			// responses go out.
			if (rsp.CancelListener != null) assoc.AddCancelListener(msgId, rsp.CancelListener);
			try
			{
				while (true)
				{
					Dataset ds = rsp.next(assoc, rq, rspCmd);
					Respond(assoc, rq, rspCmd, ds);
					// 0xFF00 and 0xFF01 are pending; any other status is final and ends the loop
					// after it was sent.
					if (rspCmd.Status != 0xFF00 && rspCmd.Status != 0xFF01) break;
					// Each response gets a new command so values of the one just sent do not carry
					// over.
					rspCmd = DcmObjectFactory.Instance.NewCommand().InitRSP(rq.Command);
				}
			}
			finally
			{
				// Runs in finally, so even when sending fails the listener is removed and the
				// source released.
				assoc.RemoveCancelListener(msgId);
				rsp.release();
			}
		}

		private void Respond(ActiveAssociation assoc, Dimse rq, Command rspCmd, Dataset ds)
		{
			// An empty data set is sent as none.
			Dimse rsp = new Dimse(rq.pcid(), rspCmd, ds == null || ds.IsEmpty() ? null : ds, null);
			assoc.Association.WriteDimse(rsp);
			// Runs only after the write returned, once per response.
			DoAfterRsp(assoc, rsp);
		}
	}
}
