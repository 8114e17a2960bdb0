using System;

namespace RenbeBex.data
{
	/// <summary>
	/// Value Representations (PS3.5 6.2): each is its two ASCII letters packed in an int, e.g.
	/// OB = 0x4F42. 0 stands for no VR (items and delimiters).
	/// </summary>
	public sealed class VRs
	{
		private VRs() {}

		public const int NONE = 0;
		public const int AE = 0x4145, AS = 0x4153, AT = 0x4154, CS = 0x4353, DA = 0x4441,
			DS = 0x4453, DT = 0x4454, FD = 0x4644, FL = 0x464C, IS = 0x4953, LO = 0x4C4F,
			LT = 0x4C54, OB = 0x4F42, OD = 0x4F44, OF = 0x4F46, OL = 0x4F4C, OV = 0x4F56,
			OW = 0x4F57, PN = 0x504E, SH = 0x5348, SL = 0x534C, SQ = 0x5351, SS = 0x5353,
			ST = 0x5354, SV = 0x5356, TM = 0x544D, UC = 0x5543, UI = 0x5549, UL = 0x554C,
			UN = 0x554E, UR = 0x5552, US = 0x5553, UT = 0x5554, UV = 0x5556;

		private static readonly int[] LONG_LENGTH = { OB, OD, OF, OL, OV, OW, SQ, SV, UC, UN, UR, UT, UV };

		public static string ToString(int vr)
		{
			return vr == NONE ? "NONE" : new string(new char[] { (char)(vr >> 8), (char)(vr & 0xFF) });
		}

		/// <summary>
		/// The VR of two letters; anything unknown is UN.
		/// </summary>
		public static int ValueOf(string s)
		{
			if (s == null || s.Length != 2) return UN;
			int vr = (s[0] << 8) | s[1];
			return ToString(vr) == s && (IsLongLength(vr) || ValueSize(vr) > 0 || IsString(vr) || vr == SQ) ? vr : UN;
		}

		/// <summary>
		/// VRs whose explicit encoding has two reserved bytes and a 32-bit length.
		/// </summary>
		public static bool IsLongLength(int vr)
		{
			return Array.IndexOf(LONG_LENGTH, vr) >= 0;
		}

		/// <summary>
		/// The size of one binary value (byte swapping unit), 0 for text and bytes.
		/// </summary>
		public static int ValueSize(int vr)
		{
			switch (vr)
			{
				case US: case SS: case OW: case AT: return 2;
				case UL: case SL: case FL: case OF: case OL: return 4;
				case FD: case OD: case OV: case SV: case UV: return 8;
				default: return 0;
			}
		}

		public static bool IsString(int vr)
		{
			switch (vr)
			{
				case AE: case AS: case CS: case DA: case DS: case DT: case IS: case LO: case LT:
				case PN: case SH: case ST: case TM: case UC: case UI: case UR: case UT:
					return true;
				default: return false;
			}
		}
	}
}
