using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using RenbeBex.data;

namespace RenbeBex.net
{
	/// <summary>
	/// An established association in use: sends requests and waits for their responses, and serves
	/// the requests its peer sends through its service registry. C-FIND, C-MOVE and C-GET run on
	/// their own thread, so that a C-CANCEL can reach them.
	/// </summary>
	public class ActiveAssociation
	{
		private readonly Association assoc;
		private readonly DcmServiceRegistry services;
		private readonly Dictionary<int, FutureRSP> futures = new Dictionary<int, FutureRSP>();
		private readonly Dictionary<int, DimseListenerI> cancelListeners = new Dictionary<int, DimseListenerI>();
		private readonly ManualResetEvent ended = new ManualResetEvent(false);

		internal ActiveAssociation(Association assoc, DcmServiceRegistry services)
		{
			this.assoc = assoc;
			this.services = services ?? new DcmServiceRegistry();
		}

		public Association Association
		{
			get { return assoc; }
		}

		/// <summary>
		/// Sends a request; the FutureRSP gets its (final) response.
		/// </summary>
		public FutureRSP Invoke(Dimse rq)
		{
			FutureRSP future = new FutureRSP();
			lock (futures) futures[rq.Command.MessageID] = future;
			assoc.WriteDimse(rq);
			return future;
		}

		/// <summary>
		/// Reads the peer's messages on a thread of its own.
		/// </summary>
		internal void Start()
		{
			Thread reader = new Thread(Run);
			reader.IsBackground = true;
			reader.Start();
		}

		/// <summary>
		/// Reads and serves messages until the association ends, then closes it.
		/// </summary>
		internal void Run()
		{
			try
			{
				Dimse dimse;
				while ((dimse = assoc.ReadDimse()) != null)
					Dispatch(dimse);
			}
			catch (Exception e)
			{
				Logator.Warning("Association ended by an error: " + assoc, e);
				assoc.Error(e);
				PduException pe = e as PduException;
				assoc.Abort(pe != null && pe.AAbort != null ? pe.AAbort : new AAbort(2, 0));
			}
			finally
			{
				assoc.Close();
				lock (futures)
				{
					foreach (FutureRSP f in futures.Values) f.Set(null);
					futures.Clear();
				}
				ended.Set();
			}
		}

		internal bool WaitEnd(int milliseconds)
		{
			return ended.WaitOne(milliseconds, false);
		}

		private void Dispatch(Dimse dimse)
		{
			Command cmd = dimse.Command;
			if (!cmd.IsRequest)
			{
				if (cmd.Status == 0xFF00 || cmd.Status == 0xFF01) return;
				FutureRSP future;
				lock (futures)
					if (futures.TryGetValue(cmd.MessageIDToBeingRespondedTo, out future))
						futures.Remove(cmd.MessageIDToBeingRespondedTo);
				if (future != null) future.Set(dimse);
				return;
			}
			if (cmd.CommandField == Command.C_CANCEL_RQ)
			{
				DimseListenerI listener;
				lock (cancelListeners)
					cancelListeners.TryGetValue(cmd.MessageIDToBeingRespondedTo, out listener);
				if (listener != null) listener.DimseReceived(assoc, dimse);
				return;
			}
			DcmServiceI service = services.Lookup(cmd.AffectedSOPClassUID ?? cmd.RequestedSOPClassUID);
			switch (cmd.CommandField)
			{
				case Command.C_FIND_RQ: new Thread(() => Serve(service.c_find, dimse)) { IsBackground = true }.Start(); break;
				case Command.C_MOVE_RQ: new Thread(() => Serve(service.c_move, dimse)) { IsBackground = true }.Start(); break;
				case Command.C_GET_RQ: new Thread(() => Serve(service.c_get, dimse)) { IsBackground = true }.Start(); break;
				case Command.C_STORE_RQ: service.c_store(this, dimse); break;
				case Command.C_ECHO_RQ: service.c_echo(this, dimse); break;
				case Command.N_CREATE_RQ: service.n_create(this, dimse); break;
				case Command.N_SET_RQ: service.n_set(this, dimse); break;
				case Command.N_GET_RQ: service.n_get(this, dimse); break;
				case Command.N_DELETE_RQ: service.n_delete(this, dimse); break;
				case Command.N_ACTION_RQ: service.n_action(this, dimse); break;
				case Command.N_EVENT_REPORT_RQ: service.n_event_report(this, dimse); break;
				default: throw new PduException("Unrecognized command " + cmd, new AAbort(2, 0));
			}
		}

		private void Serve(Action<ActiveAssociation, Dimse> service, Dimse dimse)
		{
			try
			{
				service(this, dimse);
			}
			catch (Exception e)
			{
				Logator.Error("Service failed: " + dimse, e);
				assoc.Abort(new AAbort(0, 0));
				assoc.Close();
			}
		}

		internal void AddCancelListener(int msgId, DimseListenerI listener)
		{
			lock (cancelListeners) cancelListeners[msgId] = listener;
		}

		internal void RemoveCancelListener(int msgId)
		{
			lock (cancelListeners) cancelListeners.Remove(msgId);
		}
	}

	/// <summary>
	/// The response to a request, once it arrives.
	/// </summary>
	public class FutureRSP
	{
		private Dimse rsp;
		private bool done;

		public FutureRSP() {}

		internal void Set(Dimse dimse)
		{
			lock (this)
			{
				rsp = dimse;
				done = true;
				Monitor.PulseAll(this);
			}
		}

		/// <summary>
		/// Waits for the response; throws IOException when the association ended before it came.
		/// </summary>
		public Dimse Get()
		{
			lock (this)
			{
				while (!done) Monitor.Wait(this);
				if (rsp == null) throw new IOException("Association closed before the response arrived");
				return rsp;
			}
		}
	}
}
