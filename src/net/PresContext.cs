/*
 * Holds one presentation context item and converts it to and from the association PDU byte layout.
 * It is either built from values for a proposal or parsed from a ByteBuffer positioned after the
 * item header, and WriteTo writes it back as an item with sub-items.
 */
using System.Collections.Generic;
using RenbeBex.util;

namespace RenbeBex.net
{
	/// <summary>
	/// A presentation context item (PS3.8 9.3.2.2, 9.3.3.2): proposed (0x20) with an abstract
	/// syntax and transfer syntaxes, or answered (0x21) with a result and one transfer syntax.
	/// </summary>
	public class PresContext
	{
		public const int ACCEPTANCE = 0, ABSTRACT_SYNTAX_NOT_SUPPORTED = 3, TRANSFER_SYNTAXES_NOT_SUPPORTED = 4;

		private readonly int type;
		private readonly int m_pcid;
		private readonly List<string> transferSyntaxUIDs = new List<string>();

		public PresContext(int type, int pcid, int result, string asuid, string[] tsuids)
		{
			this.type = type;
			m_pcid = pcid;
			Result = result;
			AbstractSyntaxUID = asuid;
			if (tsuids != null) transferSyntaxUIDs.AddRange(tsuids);
		}

		internal PresContext(int type, ByteBuffer bb, int length)
		{
			this.type = type;
			// The item ends length bytes after the current position; sub-items are read until
			// then.
			long end = bb.Position + length;
			m_pcid = bb.ReadByte();
			bb.ReadByte();
			Result = bb.ReadByte();
			bb.ReadByte();
			while (bb.Position < end)
			{
				int itemType = bb.ReadByte();
				bb.ReadByte();
				// Length is read as unsigned 16 bits; sub-items of other types are read and
				// dropped.
				string uid = bb.ReadString((ushort)bb.ReadInt16());
				if (itemType == 0x30) AbstractSyntaxUID = uid;
				else if (itemType == 0x40) transferSyntaxUIDs.Add(uid);
			}
		}

		public int pcid()
		{
			return m_pcid;
		}

		public int Result { get; private set; }
		public string AbstractSyntaxUID { get; private set; }

		public string[] TransferSyntaxUIDs
		{
			get { return transferSyntaxUIDs.ToArray(); }
		}

		/// <summary>
		/// The first (for an answer, the only) transfer syntax.
		/// </summary>
		public string TransferSyntaxUID
		{
			// Null when no transfer syntax was given or parsed.
			get { return transferSyntaxUIDs.Count > 0 ? transferSyntaxUIDs[0] : null; }
		}

		internal void WriteTo(ByteBuffer bb)
		{
			ByteBuffer body = new ByteBuffer();
			body.Write((byte)m_pcid);
			body.Write((byte)0);
			body.Write((byte)Result);
			body.Write((byte)0);
			// Only a proposal carries the abstract syntax; an answer writes just its transfer
			// syntax.
			if (type == 0x20) WriteSubItem(body, 0x30, AbstractSyntaxUID);
			foreach (string ts in transferSyntaxUIDs) WriteSubItem(body, 0x40, ts);
			// The body is built first so its length is known for the enclosing item header.
			WriteSubItem(bb, type, body.ToArray());
		}

		internal static void WriteSubItem(ByteBuffer bb, int type, string value)
		{
			WriteSubItem(bb, type, System.Text.Encoding.ASCII.GetBytes(value));
		}

		internal static void WriteSubItem(ByteBuffer bb, int type, byte[] value)
		{
			bb.Write((byte)type);
			bb.Write((byte)0);
			// Each sub-item is type, reserved byte, 16-bit length, then the value.
			bb.Write((short)value.Length);
			bb.Write(value);
		}

		public override string ToString()
		{
			return string.Format("pc-{0} {1} result {2} [{3}]", m_pcid, AbstractSyntaxUID, Result, string.Join(", ", transferSyntaxUIDs));
		}
	}
}
