/*
 * Holds an extended negotiation sub-item: a SOP class UID plus info bytes, built either from
 * values or by parsing a buffer, and written back in the same layout.
 */
namespace RenbeBex.net
{
    using RenbeBex.util;
    using System;



    public class ExtNegotiation
	{
		private string asuid;
		private byte[] m_info;

		public virtual string SOPClassUID
		{
			get{return asuid;}
		}

		internal ExtNegotiation(string asuid, byte[] info)
		{
			this.asuid = asuid;
			m_info = new byte[info.Length];
			info.CopyTo(m_info, 0);
		}

		internal ExtNegotiation(ByteBuffer bb, int len)
		{
			int asUIDLength = bb.ReadInt16();
			// The declared len covers the two-byte UID length field, the UID and the info bytes;
			// for example, len 20 with UID length 10 leaves 8 info bytes.
			if (asUIDLength < 0 || len < 2 || asUIDLength > len - 2)
				throw new System.IO.IOException("Invalid SOP Class UID length " + asUIDLength
					+ " in Extended Negotiation sub-item of length " + len);
			asuid = bb.ReadString(asUIDLength);
			m_info = new byte[len - asUIDLength - 2];
			bb.Read(m_info, 0, m_info.Length);
		}

		public byte[] info() {
			byte[] b = new byte[m_info.Length];
			System.Array.Copy(m_info, 0, b, 0, m_info.Length);
			return b;
		}

		internal int length() {
			return 2 + asuid.Length + m_info.Length;
		}

		internal void WriteTo(ByteBuffer bb) {
			bb.Write((byte)0x56);
			bb.Write((byte)0);
			bb.Write((short) length());
			bb.Write((short) asuid.Length);
			bb.Write(asuid);
			bb.Write(m_info);
		}
	}
}
