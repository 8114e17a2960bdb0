using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace RenbeBex.data
{
	/// <summary>
	/// One attribute: tag, VR and value. Binary values are held in little endian order; text
	/// values as their bytes (ISO 8859-1), padded to even length when written.
	/// </summary>
	public class DcmElement
	{
		internal static readonly Encoding TEXT = Encoding.GetEncoding(28591);

		private readonly long tag;
		private readonly int m_vr;
		internal byte[] data;
		/// <summary>
		/// Fragments of encapsulated pixel data (items of a value of undefined length), else null.
		/// </summary>
		internal List<byte[]> fragments;

		public DcmElement(long tag, int vr, byte[] data)
		{
			this.tag = tag;
			this.m_vr = vr;
			this.data = data ?? new byte[0];
		}

		public long TagValue()
		{
			return tag;
		}

		public int vr()
		{
			return m_vr;
		}

		/// <summary>
		/// Value multiplicity: backslash-separated values of a text, binary values by size, one
		/// for any other non-empty value.
		/// </summary>
		public virtual int vm()
		{
			if (fragments != null) return fragments.Count;
			if (data.Length == 0) return 0;
			if (VRs.IsString(m_vr))
				return IsText(m_vr) ? 1 : TEXT.GetString(data).Split('\\').Length;
			if (IsNumber(m_vr)) return data.Length / VRs.ValueSize(m_vr);
			return m_vr == VRs.AT ? data.Length / 4 : 1;
		}

		/// <summary>
		/// Every value as text; AT as "(gggg,eeee)"; trailing padding removed.
		/// </summary>
		public virtual string[] GetStrings()
		{
			int n = vm();
			string[] values = new string[n];
			if (n == 0) return values;
			if (IsNumber(m_vr) || m_vr == VRs.AT)
			{
				for (int i = 0; i < n; i++)
					values[i] = FormatBinary(i);
				return values;
			}
			string text = TEXT.GetString(data).TrimEnd('\0', ' ');
			if (VRs.IsString(m_vr) && !IsText(m_vr))
			{
				string[] parts = text.Split('\\');
				for (int i = 0; i < n && i < parts.Length; i++)
					values[i] = parts[i].Trim(' ', '\0');
			}
			else
				values[0] = text;
			return values;
		}

		private static bool IsText(int vr)
		{
			return vr == VRs.LT || vr == VRs.ST || vr == VRs.UT || vr == VRs.UR;
		}

		private static bool IsNumber(int vr)
		{
			return vr == VRs.US || vr == VRs.SS || vr == VRs.UL || vr == VRs.SL || vr == VRs.FL || vr == VRs.FD;
		}

		private string FormatBinary(int i)
		{
			switch (m_vr)
			{
				case VRs.US: return BitConverter.ToUInt16(data, 2 * i).ToString(CultureInfo.InvariantCulture);
				case VRs.SS: return BitConverter.ToInt16(data, 2 * i).ToString(CultureInfo.InvariantCulture);
				case VRs.UL: return BitConverter.ToUInt32(data, 4 * i).ToString(CultureInfo.InvariantCulture);
				case VRs.SL: return BitConverter.ToInt32(data, 4 * i).ToString(CultureInfo.InvariantCulture);
				case VRs.FL: return BitConverter.ToSingle(data, 4 * i).ToString("R", CultureInfo.InvariantCulture);
				case VRs.FD: return BitConverter.ToDouble(data, 8 * i).ToString("R", CultureInfo.InvariantCulture);
				case VRs.AT: return string.Format("({0:X4},{1:X4})", BitConverter.ToUInt16(data, 4 * i), BitConverter.ToUInt16(data, 4 * i + 2));
				default: return BitConverter.ToString(data);
			}
		}

		/// <summary>
		/// The value at index, or null when there is none.
		/// </summary>
		public string GetString(int index)
		{
			string[] values = GetStrings();
			return index < values.Length ? values[index] : null;
		}

		/// <summary>
		/// The value at index as an integer (binary or IS/DS text); 0 when there is none.
		/// </summary>
		public int GetInt(int index)
		{
			string s = GetString(index);
			if (string.IsNullOrEmpty(s)) return 0;
			return (int)double.Parse(s, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// An element from text, several values separated by backslashes; binary VRs are encoded
		/// from their decimal (AT from "(gggg,eeee)") values, OB and UN take the text's bytes. A
		/// null value gives an empty element.
		/// </summary>
		public static DcmElement FromString(long tag, int vr, string value)
		{
			if (string.IsNullOrEmpty(value) || vr == VRs.SQ) return vr == VRs.SQ ? new SQElement(tag) : new DcmElement(tag, vr, null);
			if (!IsNumber(vr) && vr != VRs.AT)
				return new DcmElement(tag, vr, TEXT.GetBytes(value));
			string[] parts = value.Split('\\');
			MemoryStream ms = new MemoryStream();
			foreach (string p in parts)
			{
				string s = p.Trim();
				byte[] b;
				switch (vr)
				{
					case VRs.US: b = BitConverter.GetBytes((ushort)int.Parse(s, CultureInfo.InvariantCulture)); break;
					case VRs.SS: b = BitConverter.GetBytes(short.Parse(s, CultureInfo.InvariantCulture)); break;
					case VRs.UL: b = BitConverter.GetBytes((uint)long.Parse(s, CultureInfo.InvariantCulture)); break;
					case VRs.SL: b = BitConverter.GetBytes(int.Parse(s, CultureInfo.InvariantCulture)); break;
					case VRs.FL: b = BitConverter.GetBytes(float.Parse(s, CultureInfo.InvariantCulture)); break;
					case VRs.FD: b = BitConverter.GetBytes(double.Parse(s, CultureInfo.InvariantCulture)); break;
					default:
						uint t = uint.Parse(s.Replace("(", "").Replace(")", "").Replace(",", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
						b = new byte[4];
						Array.Copy(BitConverter.GetBytes((ushort)(t >> 16)), 0, b, 0, 2);
						Array.Copy(BitConverter.GetBytes((ushort)t), 0, b, 2, 2);
						break;
				}
				ms.Write(b, 0, b.Length);
			}
			return new DcmElement(tag, vr, ms.ToArray());
		}

		/// <summary>
		/// "(gggg,eeee) VR #length *vm [values]".
		/// </summary>
		public override string ToString()
		{
			string value = !VRs.IsString(m_vr) && !IsNumber(m_vr) && m_vr != VRs.AT && data.Length > 64
				? "..." : string.Join("\\", GetStrings());
			return string.Format("{0} {1} #{2} *{3} [{4}]", Tags.ToString(tag), VRs.ToString(m_vr), data.Length, vm(), value);
		}

		/// <summary>
		/// Same VR and value (items compared in turn for sequences).
		/// </summary>
		internal virtual bool ValueEquals(DcmElement other)
		{
			if (other == null || other.m_vr != m_vr || other is SQElement) return false;
			if (VRs.IsString(m_vr)) return string.Join("\\", GetStrings()) == string.Join("\\", other.GetStrings());
			return Convert.ToBase64String(data) == Convert.ToBase64String(other.data);
		}
	}

	/// <summary>
	/// A sequence: its value is a list of item data sets.
	/// </summary>
	public class SQElement : DcmElement
	{
		private readonly List<Dataset> items = new List<Dataset>();

		public SQElement(long tag) : base(tag, VRs.SQ, null) {}

		public void AddItem(Dataset item)
		{
			items.Add(item);
		}

		public Dataset GetItem(int index)
		{
			return items[index];
		}

		public override int vm()
		{
			return items.Count;
		}

		public override string[] GetStrings()
		{
			return new string[0];
		}

		public override string ToString()
		{
			return string.Format("{0} SQ #-1 *{1} [{1} items]", Tags.ToString(TagValue()), items.Count);
		}

		internal override bool ValueEquals(DcmElement other)
		{
			SQElement sq = other as SQElement;
			if (sq == null || sq.items.Count != items.Count) return false;
			for (int i = 0; i < items.Count; i++)
				if (!Dataset.NoDifference(items[i].CompareTo(sq.items[i]))) return false;
			return true;
		}
	}
}
