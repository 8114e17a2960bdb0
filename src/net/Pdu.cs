/*
 * Frames PDUs on a stream and parses them back into the PDU classes. Each PDU class builds its
 * body and calls Pdu.Write, which adds the 6-byte header and flushes; Pdu.Read reads one header
 * and body and switches on the type byte. Malformed input becomes a PduException carrying the
 * A-ABORT to send.
 */
using System.IO;
using RenbeBex.util;

namespace RenbeBex.net
{
	/// <summary>
	/// Reads and writes PDUs (PS3.8 9.3): a type byte, a reserved byte, a 32-bit big endian
	/// length, then the body.
	/// </summary>
	public static class Pdu
	{
		internal static void Write(Stream outs, int type, byte[] body)
		{
			ByteBuffer bb = new ByteBuffer();
			bb.Write((byte)type);
			bb.Write((byte)0);
			bb.Write(body.Length);
			bb.Write(body);
			byte[] pdu = bb.ToArray();
			outs.Write(pdu, 0, pdu.Length);
			// Flushed per PDU so the peer sees it without waiting for later writes.
			outs.Flush();
		}

		/// <summary>
		/// The next PDU, or null when the peer closed the connection between PDUs.
		/// </summary>
		internal static PduI Read(Stream ins)
		{
			byte[] header = new byte[6];
			int n = ReadFully(ins, header, 6);
			// No bytes at all means a clean end; a partial header means the peer dropped mid-PDU.
			if (n == 0) return null;
			if (n < 6) throw new PduException("Connection closed inside a PDU header", new AAbort(2, 0));
			ByteBuffer hb = new ByteBuffer(header);
			hb.Skip(2);
			int length = hb.ReadInt32();
			// Bounds the buffer allocated from a peer-supplied length to 64 MiB.
			if (length < 0 || length > 64 * 1024 * 1024)
				throw new PduException("Invalid PDU length " + length, new AAbort(2, 6));
			byte[] body = new byte[length];
			if (ReadFully(ins, body, length) < length)
				throw new PduException("Connection closed inside a PDU", new AAbort(2, 0));
			switch (header[0])
			{
				case 1: AAssociateRQ rq = new AAssociateRQ(); rq.Read(body); return rq;
				case 2: AAssociateAC ac = new AAssociateAC(); ac.Read(body); return ac;
				// Byte 0 of the reject body is reserved; bytes 1 to 3 are result, source and
				// reason.
				case 3: return new AAssociateRJ(body[1], body[2], body[3]);
				case 4: return new PDataTF(body);
				case 5: return new AReleaseRQ();
				case 6: return new AReleaseRP();
				// Abort bodies keep source and reason in bytes 2 and 3 after two reserved bytes.
				case 7: return new AAbort(body[2], body[3]);
				default: throw new PduException("Unrecognized PDU type " + header[0], new AAbort(2, 1));
			}
		}

		private static int ReadFully(Stream ins, byte[] b, int length)
		{
			int n = 0, r;
			while (n < length && (r = ins.Read(b, n, length - n)) > 0) n += r;
			return n;
		}
	}

	/// <summary>
	/// A-ASSOCIATE-RJ (PS3.8 9.3.4): result (1 permanent, 2 transient), source and reason.
	/// </summary>
	public class AAssociateRJ : PduI
	{
		public readonly int Result, Source, Reason;

		public AAssociateRJ(int result, int source, int reason)
		{
			Result = result; Source = source; Reason = reason;
		}

		public void WriteTo(Stream outs)
		{
			Pdu.Write(outs, 3, new byte[] { 0, (byte)Result, (byte)Source, (byte)Reason });
		}

		public string ToString(bool verbose)
		{
			return string.Format("A-ASSOCIATE-RJ result {0} source {1} reason {2}", Result, Source, Reason);
		}

		public override string ToString() { return ToString(false); }
	}

	/// <summary>
	/// A-ABORT (PS3.8 9.3.8): source (0 service user, 2 service provider) and reason.
	/// </summary>
	public class AAbort : PduI
	{
		public readonly int Source, Reason;

		public AAbort(int source, int reason)
		{
			Source = source; Reason = reason;
		}

		public void WriteTo(Stream outs)
		{
			Pdu.Write(outs, 7, new byte[] { 0, 0, (byte)Source, (byte)Reason });
		}

		public string ToString(bool verbose)
		{
			return string.Format("A-ABORT source {0} reason {1}", Source, Reason);
		}

		public override string ToString() { return ToString(false); }
	}

	/// <summary>
	/// A-RELEASE-RQ (PS3.8 9.3.6).
	/// </summary>
	public class AReleaseRQ : PduI
	{
		/// <summary>
		/// Release PDUs have a 4-byte reserved body of zeros.
		/// </summary>
		public void WriteTo(Stream outs) { Pdu.Write(outs, 5, new byte[4]); }
		public string ToString(bool verbose) { return "A-RELEASE-RQ"; }
	}

	/// <summary>
	/// A-RELEASE-RP (PS3.8 9.3.7).
	/// </summary>
	public class AReleaseRP : PduI
	{
		public void WriteTo(Stream outs) { Pdu.Write(outs, 6, new byte[4]); }
		public string ToString(bool verbose) { return "A-RELEASE-RP"; }
	}

	/// <summary>
	/// P-DATA-TF (PS3.8 9.3.5): presentation data values, each with its context ID and a message
	/// control header (bit 0: command, bit 1: last fragment).
	/// </summary>
	public class PDataTF : PduI
	{
		public class PDV
		{
			public int pcid;
			public bool Command, Last;
			public byte[] Data;
		}

		public readonly System.Collections.Generic.List<PDV> Values = new System.Collections.Generic.List<PDV>();

		public PDataTF() {}

		internal PDataTF(byte[] body)
		{
			ByteBuffer bb = new ByteBuffer(body);
			// The body is a run of PDV items until its end.
			while (bb.Position < bb.Length)
			{
				// Each item length counts the context ID and control byte plus data, so it must be
				// at least 2; length 10 gives 8 data bytes.
				int length = bb.ReadInt32();
				if (length < 2) throw new PduException("Invalid PDV length " + length, new AAbort(2, 6));
				PDV pdv = new PDV();
				pdv.pcid = bb.ReadByte();
				int header = bb.ReadByte();
				pdv.Command = (header & 1) != 0;
				pdv.Last = (header & 2) != 0;
				pdv.Data = new byte[length - 2];
				bb.Read(pdv.Data, 0, pdv.Data.Length);
				Values.Add(pdv);
			}
		}

		public void WriteTo(Stream outs)
		{
			ByteBuffer bb = new ByteBuffer();
			foreach (PDV pdv in Values)
			{
				// Mirrors the parser: length is the data plus the 2 header bytes.
				bb.Write(pdv.Data.Length + 2);
				bb.Write((byte)pdv.pcid);
				bb.Write((byte)((pdv.Command ? 1 : 0) | (pdv.Last ? 2 : 0)));
				bb.Write(pdv.Data);
			}
			Pdu.Write(outs, 4, bb.ToArray());
		}

		public string ToString(bool verbose)
		{
			return "P-DATA-TF " + Values.Count + " PDV";
		}

		public override string ToString() { return ToString(false); }
	}
}
