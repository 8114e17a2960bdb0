using System;
using RenbeBex.util;

namespace RenbeBex.data
{
	/// <summary>
	/// How a data set is encoded: byte order, explicit or implicit VR, deflated, encapsulated
	/// pixel data, and whether group lengths are left out.
	/// </summary>
	public class DcmDecodeParam
	{
		public readonly ByteOrder ByteOrder;
		public readonly bool ExplicitVR;
		public readonly bool Deflated;
		public readonly bool Encapsulated;
		public readonly bool SkipGroupLen;

		public DcmDecodeParam(ByteOrder byteOrder, bool explicitVR, bool deflated, bool encapsulated, bool skipGroupLen)
		{
			ByteOrder = byteOrder;
			ExplicitVR = explicitVR;
			Deflated = deflated;
			Encapsulated = encapsulated;
			SkipGroupLen = skipGroupLen;
		}

		public bool BigEndian
		{
			get { return ByteOrder == ByteOrder.BIG_ENDIAN; }
		}

		/// <summary>
		/// The encoding of a transfer syntax: the three native ones, deflated explicit VR little
		/// endian, and every other (compressed) syntax as explicit VR little endian with
		/// encapsulated pixel data. Sequences and items are written with undefined length.
		/// </summary>
		public static DcmEncodeParam ValueOf(string tsUID)
		{
			if (tsUID == null) throw new ArgumentNullException("tsUID");
			switch (tsUID)
			{
				case UIDs.ImplicitVRLittleEndian:
					return new DcmEncodeParam(ByteOrder.LITTLE_ENDIAN, false, false, false, true, true, true);
				case UIDs.ExplicitVRLittleEndian:
					return new DcmEncodeParam(ByteOrder.LITTLE_ENDIAN, true, false, false, true, true, true);
				case UIDs.ExplicitVRBigEndian:
					return new DcmEncodeParam(ByteOrder.BIG_ENDIAN, true, false, false, true, true, true);
				case UIDs.DeflatedExplicitVRLittleEndian:
					return new DcmEncodeParam(ByteOrder.LITTLE_ENDIAN, true, true, false, true, true, true);
				default:
					return new DcmEncodeParam(ByteOrder.LITTLE_ENDIAN, true, false, true, true, true, true);
			}
		}
	}

	/// <summary>
	/// A decode parameter plus whether sequences and items are written with undefined length.
	/// </summary>
	public class DcmEncodeParam : DcmDecodeParam
	{
		public readonly bool UndefSeqLen;
		public readonly bool UndefItemLen;

		public DcmEncodeParam(ByteOrder byteOrder, bool explicitVR, bool deflated, bool encapsulated,
			bool skipGroupLen, bool undefSeqLen, bool undefItemLen)
			: base(byteOrder, explicitVR, deflated, encapsulated, skipGroupLen)
		{
			UndefSeqLen = undefSeqLen;
			UndefItemLen = undefItemLen;
		}
	}
}
