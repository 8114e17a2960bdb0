/*
 * Wraps one connected socket as a DICOM association and takes it through negotiation, message
 * exchange and teardown. Connect (requestor) or Accept (acceptor) stores the A-ASSOCIATE-RQ and
 * -AC that every later lookup of accepted contexts and maximum PDU length reads. WriteDimse and
 * ReadDimse turn messages into P-DATA-TF fragments and back through Write and ReadPdu, which
 * report each PDU to the monitor counters and the listeners. Release, Abort and the end of
 * ReadDimse move State toward awaiting close, and Close shuts the socket once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RenbeBex.data;
using RenbeBex.PerformanceMonitor;

namespace RenbeBex.net
{
	/// <summary>
	/// One DICOM association over a socket (PS3.8): negotiation as requestor or acceptor, PDUs
	/// and DIMSE messages in and out, release and abort.
	/// </summary>
	public class Association
	{
		public const int STA1_IDLE = 1;
		public const int STA5_AWAITING_ASSOCIATE_AC = 5;
		public const int STA6_READY_FOR_ASSOCIATION_RELEASE = 6;
		public const int STA7_AWAITING_RELEASE_RP = 7;
		public const int STA13_AWAITING_CLOSE = 13;

		private readonly Socket socket;
		private readonly Stream stream;
		private readonly bool requestor;
		private readonly IList<AssociationListenerI> listeners;
		private readonly Hashtable properties = Hashtable.Synchronized(new Hashtable());
		/// <summary>
		/// Serializes writes so the fragments of one message and PDUs sent from other threads do
		/// not interleave on the stream.
		/// </summary>
		private readonly object writeLock = new object();
		private readonly Queue<Dimse> received = new Queue<Dimse>();
		private int msgId;
		private int closed;
		private AAssociateRQ rq;
		private AAssociateAC ac;

		internal Association(Socket socket, bool requestor, IList<AssociationListenerI> listeners)
		{
			this.socket = socket;
			this.stream = new NetworkStream(socket, false);
			this.requestor = requestor;
			this.listeners = listeners ?? new List<AssociationListenerI>();
			State = STA1_IDLE;
		}

		public int State { get; private set; }
		public AAssociateRQ AAssociateRQ { get { return rq; } }
		public AAssociateAC AAssociateAC { get { return ac; } }
		public string CallingAET { get { return rq == null ? null : rq.CallingAET; } }
		public string CalledAET { get { return rq == null ? null : rq.CalledAET; } }
		public EndPoint RemoteEndPoint { get; private set; }

		public int NextMsgID()
		{
			// Atomic, and cut to the 16 bits of a message ID: the first call gives 1, the 65536th
			// gives 0, and counting resumes at 1.
			return Interlocked.Increment(ref msgId) & 0xFFFF;
		}

		public void PutProperty(string key, object value)
		{
			properties[key] = value;
		}

		public object GetProperty(string key)
		{
			return properties[key];
		}

		/// <summary>
		/// The proposed context of this abstract syntax that the peer accepted with this transfer
		/// syntax, or null.
		/// </summary>
		public PresContext GetAcceptedPresContext(string asuid, string tsuid)
		{
			if (rq == null || ac == null) return null;
			foreach (PresContext pc in rq.ListPresContext())
				if (pc.AbstractSyntaxUID == asuid && GetAcceptedTransferSyntaxUID(pc.pcid()) == tsuid)
					return pc;
			return null;
		}

		/// <summary>
		/// The transfer syntax accepted for the context, or null when it was refused.
		/// </summary>
		public string GetAcceptedTransferSyntaxUID(int pcid)
		{
			PresContext pc = ac == null ? null : ac.GetPresContext(pcid);
			return pc != null && pc.Result == PresContext.ACCEPTANCE ? pc.TransferSyntaxUID : null;
		}

		#region negotiation

		/// <summary>
		/// As requestor: sends the request and returns the peer's A-ASSOCIATE-AC, -RJ or A-ABORT.
		/// </summary>
		internal PduI Connect(AAssociateRQ request)
		{
			RemoteEndPoint = socket.RemoteEndPoint;
			rq = request;
			Write(request);
			State = STA5_AWAITING_ASSOCIATE_AC;
			PduI answer = ReadPdu();
			ac = answer as AAssociateAC;
			// Anything but an AC, including null when the peer closed, returns to idle; the caller
			// closes the connection.
			State = ac != null ? STA6_READY_FOR_ASSOCIATION_RELEASE : STA1_IDLE;
			return answer;
		}

		/// <summary>
		/// As acceptor: reads the request and answers it as the policy says; false when no
		/// association was established.
		/// </summary>
		internal bool Accept(AcceptorPolicy policy)
		{
			RemoteEndPoint = socket.RemoteEndPoint;
			// A closed connection gives null and any other PDU fails the cast; both are answered
			// with a provider A-ABORT.
			rq = ReadPdu() as AAssociateRQ;
			if (rq == null)
			{
				Abort(new AAbort(2, 2));
				return false;
			}
			ac = policy.Negotiate(rq);
			Write(ac);
			State = STA6_READY_FOR_ASSOCIATION_RELEASE;
			return true;
		}

		#endregion

		#region PDUs and messages

		internal void Write(PduI pdu)
		{
			// Held only for the write, so counters and listeners run outside it; the lock is
			// reentrant, so WriteFragments can call Write while holding it.
			lock (writeLock)
				pdu.WriteTo(stream);
			DcmMonitor.Event(Counter(pdu, true));
			foreach (AssociationListenerI l in listeners) l.Write(this, pdu);
		}

		internal PduI ReadPdu()
		{
			PduI pdu = Pdu.Read(stream);
			if (pdu == null) return null;
			DcmMonitor.Event(Counter(pdu, false));
			foreach (AssociationListenerI l in listeners) l.Received(this, pdu);
			return pdu;
		}

		private static DcmMonitor.Counter Counter(PduI pdu, bool sent)
		{
			// Maps the PDU type to its receive counter; any type not listed, such as A-ABORT,
			// counts as abort.
			DcmMonitor.Counter c = pdu is AAssociateRQ ? DcmMonitor.Counter.A_ASSOCIATE_RQ_RE
				: pdu is AAssociateAC ? DcmMonitor.Counter.A_ASSOCIATE_AC_RE
				: pdu is AAssociateRJ ? DcmMonitor.Counter.A_ASSOCIATE_RJ_RE
				: pdu is PDataTF ? DcmMonitor.Counter.P_DATA_TF_RE
				: pdu is AReleaseRQ ? DcmMonitor.Counter.A_RELEASE_RQ_RE
				: pdu is AReleaseRP ? DcmMonitor.Counter.A_RELEASE_RP_RE
				: DcmMonitor.Counter.A_ABORT_RE;
			// The send counter is taken as the enum value right after the receive counter.
			return sent ? c + 1 : c;
		}

		/// <summary>
		/// Sends the command, then the data set in the context's transfer syntax, each cut into
		/// fragments that fit the peer's maximum PDU length.
		/// </summary>
		internal void WriteDimse(Dimse dimse)
		{
			string tsUID = GetAcceptedTransferSyntaxUID(dimse.pcid());
			if (tsUID == null)
				throw new InvalidOperationException("No accepted presentation context " + dimse.pcid());
			byte[] data = null;
			if (dimse.Command.HasDataset)
			{
				MemoryStream ms = new MemoryStream();
				dimse.WriteTo(ms, tsUID);
				data = ms.ToArray();
			}
			// Fragments must fit the peer's limit: the AC's when this side requested, the RQ's
			// when it accepted.
			int max = requestor ? ac.MaxPduLength : rq.MaxPduLength;
			// Zero, negative or above 1 MiB means 1 MiB; 6 bytes go to the PDV header (4 length
			// bytes, context ID, control byte). Example: max 16384 gives 16378-byte fragments.
			int fragment = (max <= 0 || max > 1024 * 1024 ? 1024 * 1024 : max) - 6;
			lock (writeLock)
			{
				WriteFragments(dimse.pcid(), true, dimse.Command.ToBytes(), fragment);
				if (data != null) WriteFragments(dimse.pcid(), false, data, fragment);
			}
			foreach (AssociationListenerI l in listeners) l.Write(this, dimse);
		}

		private void WriteFragments(int pcid, bool command, byte[] bytes, int fragment)
		{
			int offset = 0;
			// A do loop, so an empty array still sends one PDV marked last. Example: 40000 bytes
			// with fragment 16378 gives 16378, 16378 and 7244, only the last flagged Last.
			do
			{
				int length = Math.Min(fragment, bytes.Length - offset);
				PDataTF.PDV pdv = new PDataTF.PDV();
				pdv.pcid = pcid;
				pdv.Command = command;
				pdv.Last = offset + length == bytes.Length;
				pdv.Data = new byte[length];
				Array.Copy(bytes, offset, pdv.Data, 0, length);
				PDataTF pdu = new PDataTF();
				pdu.Values.Add(pdv);
				Write(pdu);
				offset += length;
			} while (offset < bytes.Length);
		}

		/// <summary>
		/// The next message; null when the association ended (released, aborted or closed).
		/// </summary>
		internal Dimse ReadDimse()
		{
			MemoryStream command = new MemoryStream(), data = null;
			Command cmd = null;
			// Reads PDUs until at least one message is complete; further messages completed by the
			// same PDU stay queued for the next call.
			while (received.Count == 0)
			{
				PduI pdu = ReadPdu();
				PDataTF pdata = pdu as PDataTF;
				if (pdata == null)
				{
					// A release request is answered; any PDU other than a release reply or abort
					// is unexpected and aborts; null (closed) sends nothing. Each path ends
					// reading.
					if (pdu is AReleaseRQ) Write(new AReleaseRP());
					else if (pdu != null && !(pdu is AReleaseRP) && !(pdu is AAbort)) Abort(new AAbort(2, 2));
					State = STA13_AWAITING_CLOSE;
					return null;
				}
				foreach (PDataTF.PDV pdv in pdata.Values)
				{
					string tsUID = GetAcceptedTransferSyntaxUID(pdv.pcid);
					if (tsUID == null) throw new PduException("P-DATA on refused context " + pdv.pcid, new AAbort(2, 6));
					(pdv.Command ? command : data ?? (data = new MemoryStream())).Write(pdv.Data, 0, pdv.Data.Length);
					if (!pdv.Last) continue;
					if (pdv.Command)
						cmd = Command.Read(command.ToArray());
					// A message is complete at the last data fragment after its command, or at the
					// last command fragment when the command has no data set.
					if (cmd != null && (!pdv.Command || !cmd.HasDataset))
					{
						// The data set goes out as a fresh stream and the buffers reset for any
						// next message in the same PDU.
						received.Enqueue(new Dimse(pdv.pcid, tsUID, cmd, data == null ? null : new MemoryStream(data.ToArray())));
						command = new MemoryStream();
						data = null;
						cmd = null;
					}
				}
			}
			Dimse dimse = received.Dequeue();
			foreach (AssociationListenerI l in listeners) l.Received(this, dimse);
			return dimse;
		}

		/// <summary>
		/// Sends A-RELEASE-RQ; the reader of the association gets the A-RELEASE-RP.
		/// </summary>
		internal void Release()
		{
			// The state changes before sending and this call does not wait; ReadDimse returns null
			// once the reply arrives.
			State = STA7_AWAITING_RELEASE_RP;
			Write(new AReleaseRQ());
		}

		internal void Abort(AAbort abort)
		{
			// A failure to send is logged and swallowed; the state moves to awaiting close either
			// way.
			try
			{
				Write(abort);
			}
			catch (Exception e)
			{
				Logator.Debug("A-ABORT not sent", e);
			}
			State = STA13_AWAITING_CLOSE;
		}

		internal void Error(Exception e)
		{
			foreach (AssociationListenerI l in listeners) l.Error(this, e);
		}

		internal void Close()
		{
			// Only the first caller goes on, even across threads, so counters and listeners see
			// one close.
			if (Interlocked.Exchange(ref closed, 1) == 1) return;
			State = STA1_IDLE;
			try
			{
				socket.Shutdown(SocketShutdown.Both);
			}
			catch (SocketException) {}
			catch (ObjectDisposedException) {}
			socket.Close();
			DcmMonitor.Event(DcmMonitor.Counter.CONNECTIONS_CLOSED);
			foreach (AssociationListenerI l in listeners) l.Close(this);
		}

		#endregion

		public override string ToString()
		{
			return string.Format("Association {0} -> {1} ({2})", CallingAET, CalledAET, RemoteEndPoint);
		}
	}
}
