using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using RenbeBex.util;

namespace RenbeBex.data
{
	/// <summary>
	/// A DICOM data set: its elements in tag order, the file meta information it was read with or
	/// is to be written with, and for an item read from a file the offset of its Item tag.
	/// </summary>
	public class Dataset : IEnumerable<DcmElement>
	{
		private readonly SortedList<long, DcmElement> elements = new SortedList<long, DcmElement>();

		public FileMetaInfo FileMetaInfo { get; set; }

		/// <summary>
		/// For an item read from a file: the byte offset of its Item tag from the file's first byte.
		/// </summary>
		public long ItemOffset { get; set; }

		/// <summary>
		/// One row of FFormat.Replace's changes, as DsProcessing reads it.
		/// </summary>
		public struct DcmElemStruct
		{
			public long TagValue;
			public int VRValue;
			public string ItemValue;
		}

		#region reading values

		public int Size
		{
			get { return elements.Count; }
		}

		public bool IsEmpty()
		{
			return elements.Count == 0;
		}

		public bool Contains(long tag)
		{
			return elements.ContainsKey(tag);
		}

		/// <summary>
		/// The element of the tag, or null.
		/// </summary>
		public DcmElement Get(long tag)
		{
			DcmElement el;
			return elements.TryGetValue(tag, out el) ? el : null;
		}

		public int vm(long tag)
		{
			DcmElement el = Get(tag);
			return el == null ? 0 : el.vm();
		}

		/// <summary>
		/// The value at index, or null when the element is missing or has no such value.
		/// </summary>
		public string GetString(long tag, int index)
		{
			DcmElement el = Get(tag);
			string s = el == null ? null : el.GetString(index);
			return string.IsNullOrEmpty(s) ? null : s;
		}

		public string GetString(long tag)
		{
			return GetString(tag, 0);
		}

		public string GetString(long tag, string defaultValue)
		{
			return GetString(tag, 0) ?? defaultValue;
		}

		/// <summary>
		/// Every value, or null when the element is missing.
		/// </summary>
		public string[] GetStrings(long tag)
		{
			DcmElement el = Get(tag);
			return el == null ? null : el.GetStrings();
		}

		/// <summary>
		/// The first value as an integer; 0 when the element is missing or empty.
		/// </summary>
		public int GetInteger(long tag)
		{
			DcmElement el = Get(tag);
			return el == null ? 0 : el.GetInt(0);
		}

		public Dataset GetItem(long tag)
		{
			return GetItem(tag, 0);
		}

		/// <summary>
		/// The item at index of a sequence, or null.
		/// </summary>
		public Dataset GetItem(long tag, int index)
		{
			SQElement sq = Get(tag) as SQElement;
			return sq == null || index < 0 || index >= sq.vm() ? null : sq.GetItem(index);
		}

		public IEnumerator<DcmElement> GetEnumerator()
		{
			return elements.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion

		#region changing values

		public void Clear()
		{
			elements.Clear();
		}

		public void Remove(long tag)
		{
			elements.Remove(tag);
		}

		/// <summary>
		/// Adds the element, replacing one of the same tag.
		/// </summary>
		public DcmElement Put(DcmElement el)
		{
			elements[el.TagValue()] = el;
			return el;
		}

		/// <summary>
		/// An element of the tag's dictionary VR from text.
		/// </summary>
		public DcmElement PutXX(long tag, string value)
		{
			return PutXX(tag, Tags.GetVR(tag), value);
		}

		public DcmElement PutXX(long tag, int vr, string value)
		{
			return Put(DcmElement.FromString(tag, vr, value));
		}

		public DcmElement PutAE(long tag, string value) { return PutXX(tag, VRs.AE, value); }
		public DcmElement PutCS(long tag, string value) { return PutXX(tag, VRs.CS, value); }
		public DcmElement PutDA(long tag, string value) { return PutXX(tag, VRs.DA, value); }
		public DcmElement PutIS(long tag, string value) { return PutXX(tag, VRs.IS, value); }
		public DcmElement PutLO(long tag, string value) { return PutXX(tag, VRs.LO, value); }
		public DcmElement PutLT(long tag, string value) { return PutXX(tag, VRs.LT, value); }
		public DcmElement PutPN(long tag, string value) { return PutXX(tag, VRs.PN, value); }
		public DcmElement PutSH(long tag, string value) { return PutXX(tag, VRs.SH, value); }
		public DcmElement PutST(long tag, string value) { return PutXX(tag, VRs.ST, value); }
		public DcmElement PutTM(long tag, string value) { return PutXX(tag, VRs.TM, value); }
		public DcmElement PutUI(long tag, string value) { return PutXX(tag, VRs.UI, value); }
		public DcmElement PutUS(long tag, string value) { return PutXX(tag, VRs.US, value); }
		public DcmElement PutCS(long tag, string[] values) { return PutXX(tag, VRs.CS, Join(values)); }
		public DcmElement PutDS(long tag, string[] values) { return PutXX(tag, VRs.DS, Join(values)); }
		public DcmElement PutDS(long tag, float value) { return PutDS(tag, new float[] { value }); }
		public DcmElement PutIS(long tag, int value) { return PutXX(tag, VRs.IS, value.ToString(CultureInfo.InvariantCulture)); }
		public DcmElement PutUS(long tag, int value) { return PutXX(tag, VRs.US, value.ToString(CultureInfo.InvariantCulture)); }
		public DcmElement PutUL(long tag, int value) { return PutXX(tag, VRs.UL, ((uint)value).ToString(CultureInfo.InvariantCulture)); }

		public DcmElement PutDS(long tag, float[] values)
		{
			string[] s = values == null ? null : Array.ConvertAll(values, v => v.ToString(CultureInfo.InvariantCulture));
			return PutDS(tag, s);
		}

		public SQElement PutSQ(long tag)
		{
			return (SQElement)Put(new SQElement(tag));
		}

		private static string Join(string[] values)
		{
			return values == null ? null : string.Join("\\", values);
		}

		/// <summary>
		/// Turns each row of changes ("(gggg,eeee)", VR letters, value) into a DcmElemStruct; a row
		/// with no VR takes the VR of the element in ds, else the dictionary's.
		/// </summary>
		public static void DsProcessing(Dataset ds, string[,] changes, ArrayList list)
		{
			if (changes == null) return;
			for (int i = 0; i < changes.GetLength(0); i++)
			{
				DcmElemStruct row = new DcmElemStruct();
				row.TagValue = long.Parse(changes[i, 0].Replace("(", "").Replace(")", "").Replace(",", "").Trim(),
					NumberStyles.HexNumber, CultureInfo.InvariantCulture);
				string vr = changes.GetLength(1) > 1 ? changes[i, 1] : null;
				DcmElement old = ds.Get(row.TagValue);
				row.VRValue = !string.IsNullOrEmpty(vr) ? VRs.ValueOf(vr) : old != null ? old.vr() : Tags.GetVR(row.TagValue);
				row.ItemValue = changes.GetLength(1) > 2 ? changes[i, 2] : null;
				list.Add(row);
			}
		}

		#endregion

		#region comparing

		/// <summary>
		/// Elements only in this data set, only in the other, and the two versions of those that
		/// differ.
		/// </summary>
		public DSets CompareTo(Dataset other)
		{
			DSets d = new DSets();
			d.AminusB = new Dataset(); d.BminusA = new Dataset();
			d.AdiffersB = new Dataset(); d.BdiffersA = new Dataset();
			foreach (DcmElement a in this)
			{
				DcmElement b = other.Get(a.TagValue());
				if (b == null) d.AminusB.Put(a);
				else if (!a.ValueEquals(b)) { d.AdiffersB.Put(a); d.BdiffersA.Put(b); }
			}
			foreach (DcmElement b in other)
				if (!Contains(b.TagValue())) d.BminusA.Put(b);
			return d;
		}

		internal static bool NoDifference(DSets d)
		{
			return d.AminusB.IsEmpty() && d.BminusA.IsEmpty() && d.AdiffersB.IsEmpty();
		}

		#endregion

		#region reading and writing streams

		/// <summary>
		/// A handler that fills this data set (group 0002 of the top level into FileMetaInfo).
		/// </summary>
		public DcmHandlerI DcmHandler
		{
			get { return new Handler(this); }
		}

		/// <summary>
		/// Reads a data set encoded as param says up to stopTag (0: to the end).
		/// </summary>
		public void ReadDataset(Stream ins, DcmDecodeParam param, long stopTag)
		{
			DcmParser parser = new DcmParser(ins);
			parser.DcmHandler = DcmHandler;
			parser.ParseDataset(param, stopTag);
		}

		/// <summary>
		/// Preamble, "DICM" and the meta information when FileMetaInfo is set, then the data set.
		/// </summary>
		public void WriteFile(Stream outs, DcmEncodeParam param)
		{
			if (FileMetaInfo != null)
				FileMetaInfo.Write(outs);
			WriteDataset(outs, param);
		}

		/// <summary>
		/// Writes the elements in tag order (deflated when param says so).
		/// </summary>
		public void WriteDataset(Stream outs, DcmEncodeParam param)
		{
			if (!param.Deflated)
			{
				WriteElements(outs, param);
				return;
			}
			using (DeflateStream deflate = new DeflateStream(outs, CompressionMode.Compress, true))
				WriteElements(deflate, param);
		}

		/// <summary>
		/// Group length elements are left out, or written anew for each group when
		/// param.SkipGroupLen is false.
		/// </summary>
		private void WriteElements(Stream outs, DcmEncodeParam param)
		{
			int i = 0;
			IList<DcmElement> list = elements.Values;
			while (i < list.Count)
			{
				long group = list[i].TagValue() >> 16;
				MemoryStream groupData = new MemoryStream();
				for (; i < list.Count && list[i].TagValue() >> 16 == group; i++)
					if ((list[i].TagValue() & 0xFFFF) != 0)
						WriteElement(groupData, param, list[i]);
				if (!param.SkipGroupLen)
				{
					WriteHeader(outs, param, group << 16, VRs.UL, 4);
					WriteNumber(outs, param, (uint)groupData.Length, 4);
				}
				groupData.WriteTo(outs);
			}
		}

		private static void WriteElement(Stream outs, DcmEncodeParam param, DcmElement el)
		{
			SQElement sq = el as SQElement;
			if (sq != null)
			{
				MemoryStream items = new MemoryStream();
				for (int i = 0; i < sq.vm(); i++)
				{
					MemoryStream item = new MemoryStream();
					sq.GetItem(i).WriteElements(item, param);
					WriteHeader(items, param, Tags.Item, VRs.NONE, param.UndefItemLen ? -1 : (int)item.Length);
					item.WriteTo(items);
					if (param.UndefItemLen)
						WriteHeader(items, param, Tags.ItemDelimitationItem, VRs.NONE, 0);
				}
				WriteHeader(outs, param, el.TagValue(), VRs.SQ, param.UndefSeqLen ? -1 : (int)items.Length);
				items.WriteTo(outs);
				if (param.UndefSeqLen)
					WriteHeader(outs, param, Tags.SeqDelimitationItem, VRs.NONE, 0);
				return;
			}
			if (el.fragments != null)
			{
				WriteHeader(outs, param, el.TagValue(), el.vr(), -1);
				foreach (byte[] fragment in el.fragments)
				{
					WriteHeader(outs, param, Tags.Item, VRs.NONE, (fragment.Length + 1) & ~1);
					outs.Write(fragment, 0, fragment.Length);
					if ((fragment.Length & 1) != 0) outs.WriteByte(0);
				}
				WriteHeader(outs, param, Tags.SeqDelimitationItem, VRs.NONE, 0);
				return;
			}
			byte[] value = param.BigEndian ? Swap(el.data, el.vr()) : el.data;
			int vr = el.vr();
			WriteHeader(outs, param, el.TagValue(), vr, (value.Length + 1) & ~1);
			outs.Write(value, 0, value.Length);
			if ((value.Length & 1) != 0)
				outs.WriteByte((byte)(vr == VRs.UI || !VRs.IsString(vr) ? 0 : ' '));
		}

		/// <summary>
		/// Reverses each binary value of the VR's size (little to big endian and back).
		/// </summary>
		internal static byte[] Swap(byte[] data, int vr)
		{
			int size = VRs.ValueSize(vr);
			if (size < 2) return data;
			byte[] swapped = (byte[])data.Clone();
			for (int i = 0; i + size <= swapped.Length; i += size)
				Array.Reverse(swapped, i, size);
			return swapped;
		}

		/// <summary>
		/// One element header: tag, the VR when explicit (none for items and delimiters, or vr 0),
		/// and the length (-1: undefined).
		/// </summary>
		public void WriteHeader(Stream outs, DcmEncodeParam param, long tag, int vr, int length)
		{
			WriteHeader(outs, (DcmDecodeParam)param, tag, vr, length);
		}

		internal static void WriteHeader(Stream outs, DcmDecodeParam param, long tag, int vr, int length)
		{
			bool item = (tag >> 16) == 0xFFFE;
			WriteNumber(outs, param, (uint)(tag >> 16), 2);
			WriteNumber(outs, param, (uint)(tag & 0xFFFF), 2);
			if (!item && vr != VRs.NONE && param.ExplicitVR)
			{
				outs.WriteByte((byte)(vr >> 8));
				outs.WriteByte((byte)vr);
				if (!VRs.IsLongLength(vr))
				{
					WriteNumber(outs, param, (uint)length, 2);
					return;
				}
				outs.WriteByte(0);
				outs.WriteByte(0);
			}
			WriteNumber(outs, param, (uint)length, 4);
		}

		private static void WriteNumber(Stream outs, DcmDecodeParam param, uint value, int size)
		{
			for (int i = 0; i < size; i++)
			{
				int shift = param.BigEndian ? 8 * (size - 1 - i) : 8 * i;
				outs.WriteByte((byte)(value >> shift));
			}
		}

		#endregion

		/// <summary>
		/// Fills a data set from the parser's callbacks: sequences and items nest, fragments of
		/// encapsulated pixel data are kept with their element, big endian values are swapped.
		/// </summary>
		private class Handler : DcmHandlerI
		{
			private readonly Dataset root;
			private readonly Stack<Dataset> datasets = new Stack<Dataset>();
			private readonly Stack<SQElement> sequences = new Stack<SQElement>();
			private DcmDecodeParam param;
			private long tag;
			private int vr;

			public Handler(Dataset root)
			{
				this.root = root;
				datasets.Push(root);
			}

			public DcmDecodeParam DcmDecodeParam { set { param = value; } }

			public void StartCommand() {}
			public void EndCommand() {}
			public void StartDcmFile() {}
			public void EndDcmFile() {}
			public void StartDataset() {}
			public void EndDataset() {}
			public void EndElement() {}
			public void EndFileMetaInfo() {}

			public void StartFileMetaInfo(byte[] preamble)
			{
				root.FileMetaInfo = new FileMetaInfo();
				root.FileMetaInfo.Preamble = preamble;
			}

			public void StartElement(long tag, int vr, long pos)
			{
				this.tag = tag;
				this.vr = vr;
			}

			private Dataset Current
			{
				get
				{
					if (datasets.Count > 1 || (tag >> 16) != 2) return datasets.Peek();
					if (root.FileMetaInfo == null) root.FileMetaInfo = new FileMetaInfo();
					return root.FileMetaInfo;
				}
			}

			public void Value(byte[] data, int start, int length)
			{
				byte[] value = new byte[length];
				Array.Copy(data, start, value, 0, length);
				if (param != null && param.BigEndian && (tag >> 16) != 2)
					value = Swap(value, vr);
				Current.Put(new DcmElement(tag, vr, value));
			}

			public void StartSequence(int length)
			{
				sequences.Push(Current.PutSQ(tag));
			}

			public void EndSequence(int length)
			{
				sequences.Pop();
			}

			public void StartItem(int id, long pos, int length)
			{
				Dataset item = new Dataset();
				item.ItemOffset = pos;
				sequences.Peek().AddItem(item);
				datasets.Push(item);
			}

			public void EndItem(int len)
			{
				datasets.Pop();
			}

			public void Fragment(int id, long pos, byte[] data, int start, int length)
			{
				DcmElement el = Current.Get(tag);
				if (el == null || el.fragments == null)
				{
					el = Current.Put(new DcmElement(tag, vr, null));
					el.fragments = new List<byte[]>();
				}
				byte[] fragment = new byte[length];
				Array.Copy(data, start, fragment, 0, length);
				el.fragments.Add(fragment);
			}
		}
	}
}
