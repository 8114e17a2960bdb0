using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using RenbeBex.util;

namespace RenbeBex.data
{
	/// <summary>
	/// What DetectFileFormat found at the start of a stream.
	/// </summary>
	public class FileFormat
	{
		public readonly bool HasFileMetaInfo;
		public readonly byte[] Preamble;
		/// <summary>
		/// The encoding of the data set when there is no meta information.
		/// </summary>
		public readonly DcmDecodeParam DecodeParam;

		internal FileFormat(bool hasFileMetaInfo, byte[] preamble, DcmDecodeParam decodeParam)
		{
			HasFileMetaInfo = hasFileMetaInfo;
			Preamble = preamble;
			DecodeParam = decodeParam;
		}
	}

	/// <summary>
	/// Reads DICOM files and data sets (PS3.5, PS3.10) and reports what it reads to its
	/// DcmHandler. It reads exactly what it parses: after stopping at a tag, InputStream stands at
	/// that element's value.
	/// </summary>
	public class DcmParser
	{
		private static readonly DcmDecodeParam META = DcmDecodeParam.ValueOf(UIDs.ExplicitVRLittleEndian);

		private Stream ins;
		private long count;
		private bool inflating;
		private bool stopped;
		private string metaTransferSyntax;

		public DcmParser(Stream ins)
		{
			if (ins == null) throw new ArgumentNullException("ins");
			this.ins = ins;
		}

		public DcmHandlerI DcmHandler { get; set; }
		public long ReadTag { get; private set; }
		public int ReadVR { get; private set; }
		/// <summary>
		/// The length of the element last read; -1 when undefined.
		/// </summary>
		public int ReadLength { get; private set; }
		public DcmDecodeParam DcmDecodeParam { get; private set; }

		public Stream InputStream
		{
			get { return ins; }
		}

		private long Pos
		{
			get { return ins.CanSeek ? ins.Position : count; }
		}

		/// <summary>
		/// A file with preamble and "DICM", or with meta information and no preamble, or a bare
		/// data set starting with a low group (no meta: implicit or explicit VR little endian);
		/// null for anything else. The stream is left where the meta information or data set starts.
		/// </summary>
		public FileFormat DetectFileFormat()
		{
			long start = ins.Position;
			byte[] b = new byte[132];
			int n = ReadUpTo(b, 132);
			if (n == 132 && Encoding.ASCII.GetString(b, 128, 4) == "DICM")
			{
				byte[] preamble = new byte[128];
				Array.Copy(b, preamble, 128);
				return new FileFormat(true, preamble, null);
			}
			ins.Seek(start, SeekOrigin.Begin);
			count = 0;
			if (n < 8) return null;
			int group = b[0] | b[1] << 8;
			bool explicitVR = char.IsUpper((char)b[4]) && char.IsUpper((char)b[5]) && VRs.ValueOf(Encoding.ASCII.GetString(b, 4, 2)) != VRs.UN;
			if (group == 2 && explicitVR)
				return new FileFormat(true, null, null);
			if ((group & 1) != 0 || group < 8 || group > 0x0010)
				return null;
			if (!explicitVR && BitConverter.ToUInt32(b, 4) > ins.Length)
				return null;
			return new FileFormat(false, null, DcmDecodeParam.ValueOf(explicitVR ? UIDs.ExplicitVRLittleEndian : UIDs.ImplicitVRLittleEndian));
		}

		/// <summary>
		/// The meta information (group 0002, explicit VR little endian), then the data set in the
		/// transfer syntax it names, up to stopTag (0: to the end).
		/// </summary>
		public void ParseDcmFile(FileFormat format, long stopTag)
		{
			if (format == null) throw new ArgumentNullException("format");
			Handler.StartDcmFile();
			DcmDecodeParam param = format.DecodeParam;
			if (format.HasFileMetaInfo)
			{
				Handler.DcmDecodeParam = DcmDecodeParam = META;
				Handler.StartFileMetaInfo(format.Preamble);
				while (true)
				{
					long mark = Pos;
					byte[] group = new byte[2];
					int n = ReadUpTo(group, 2);
					ins.Seek(mark, SeekOrigin.Begin);
					if (n < 2 || group[0] != 2 || group[1] != 0) break;
					ParseHeader();
					ParseElement(mark, 0);
				}
				Handler.EndFileMetaInfo();
				if (metaTransferSyntax == null) throw new DcmParseException("No transfer syntax in the file meta information");
				param = DcmDecodeParam.ValueOf(metaTransferSyntax);
			}
			ParseDataset(param, stopTag);
			Handler.EndDcmFile();
		}

		/// <summary>
		/// A data set encoded as param says, up to stopTag (0: to the end of the stream).
		/// </summary>
		public void ParseDataset(DcmDecodeParam param, long stopTag)
		{
			if (param == null) throw new ArgumentNullException("param");
			Handler.DcmDecodeParam = DcmDecodeParam = param;
			if (param.Deflated && !inflating)
			{
				ins = new DeflateStream(ins, CompressionMode.Decompress);
				inflating = true;
				count = 0;
			}
			Handler.StartDataset();
			stopped = false;
			ParseElements(-1, stopTag);
			Handler.EndDataset();
		}

		private DcmHandlerI Handler
		{
			get { return DcmHandler ?? (DcmHandler = new Dataset().DcmHandler); }
		}

		/// <summary>
		/// Elements until end (-1: the stream's end or an item delimiter), or the stop tag.
		/// </summary>
		private void ParseElements(long end, long stopTag)
		{
			while (!stopped && (end < 0 || Pos < end))
			{
				long pos = Pos;
				if (!ParseHeader())
				{
					if (end >= 0) throw new DcmParseException("Stream ends inside an item");
					return;
				}
				if (ReadTag == Tags.ItemDelimitationItem) return;
				if (stopTag != 0 && ReadTag >= stopTag)
				{
					stopped = true;
					return;
				}
				ParseElement(pos, stopTag);
			}
		}

		private void ParseElement(long pos, long stopTag)
		{
			if ((ReadTag >> 16) == 0xFFFE)
				throw new DcmParseException(string.Format("Unexpected {0} at {1}", Tags.ToString(ReadTag), pos));
			long tag = ReadTag;
			int vr = ReadVR, length = ReadLength;
			Handler.StartElement(tag, vr, pos);
			if (vr == VRs.SQ || (length == -1 && tag != Tags.PixelData))
				ParseSequence(length);
			else if (length == -1)
				ParseFragments();
			else
			{
				byte[] value = ReadFully(length);
				if (tag == 0x00020010L)
					metaTransferSyntax = Encoding.ASCII.GetString(value).TrimEnd('\0', ' ');
				Handler.Value(value, 0, length);
			}
			Handler.EndElement();
		}

		private void ParseSequence(int length)
		{
			Handler.StartSequence(length);
			long end = length == -1 ? -1 : Pos + length;
			for (int id = 1; end < 0 || Pos < end; id++)
			{
				long pos = Pos;
				if (!ParseHeader()) throw new DcmParseException("Stream ends inside a sequence");
				if (ReadTag == Tags.SeqDelimitationItem) break;
				if (ReadTag != Tags.Item) throw new DcmParseException(string.Format("Item expected at {0}, found {1}", pos, Tags.ToString(ReadTag)));
				int itemLength = ReadLength;
				Handler.StartItem(id, pos, itemLength);
				ParseElements(itemLength == -1 ? -1 : Pos + itemLength, 0);
				Handler.EndItem(itemLength);
			}
			Handler.EndSequence(length);
		}

		private void ParseFragments()
		{
			for (int id = 1; ; id++)
			{
				long pos = Pos;
				if (!ParseHeader()) throw new DcmParseException("Stream ends inside pixel data fragments");
				if (ReadTag == Tags.SeqDelimitationItem) return;
				if (ReadTag != Tags.Item) throw new DcmParseException("Fragment item expected, found " + Tags.ToString(ReadTag));
				byte[] data = ReadFully(ReadLength);
				Handler.Fragment(id, pos, data, 0, data.Length);
			}
		}

		/// <summary>
		/// Reads one element header (items and delimiters have no VR; implicit VR comes from the
		/// dictionary). False at the end of the stream, where ReadTag becomes 0.
		/// </summary>
		public bool ParseHeader()
		{
			byte[] b = new byte[4];
			int n = ReadUpTo(b, 4);
			if (n == 0)
			{
				ReadTag = 0;
				ReadVR = VRs.NONE;
				ReadLength = 0;
				return false;
			}
			if (n < 4) throw new DcmParseException("Stream ends inside an element header");
			DcmDecodeParam param = DcmDecodeParam ?? META;
			ReadTag = ((long)Number(b, 0, 2, param) << 16) | Number(b, 2, 2, param);
			if ((ReadTag >> 16) == 0xFFFE)
			{
				ReadVR = VRs.NONE;
				ReadLength = (int)Number(ReadFully(4), 0, 4, param);
			}
			else if (param.ExplicitVR)
			{
				byte[] v = ReadFully(2);
				if (!char.IsUpper((char)v[0]) || !char.IsUpper((char)v[1]))
					throw new DcmParseException(string.Format("No VR for {0} at {1}", Tags.ToString(ReadTag), Pos - 6));
				ReadVR = v[0] << 8 | v[1];
				if (VRs.IsLongLength(ReadVR) || VRs.ValueOf(Encoding.ASCII.GetString(v)) == VRs.UN)
				{
					ReadFully(2);
					ReadLength = (int)ReadLong(param);
				}
				else
					ReadLength = (int)Number(ReadFully(2), 0, 2, param);
			}
			else
			{
				ReadVR = Tags.GetVR(ReadTag);
				ReadLength = (int)Number(ReadFully(4), 0, 4, param);
			}
			return true;
		}

		private uint ReadLong(DcmDecodeParam param)
		{
			return Number(ReadFully(4), 0, 4, param);
		}

		private static uint Number(byte[] b, int offset, int size, DcmDecodeParam param)
		{
			uint v = 0;
			for (int i = 0; i < size; i++)
				v |= (uint)b[offset + i] << (param.BigEndian ? 8 * (size - 1 - i) : 8 * i);
			return v;
		}

		private int ReadUpTo(byte[] b, int length)
		{
			int n = 0, r;
			while (n < length && (r = ins.Read(b, n, length - n)) > 0)
				n += r;
			count += n;
			return n;
		}

		private byte[] ReadFully(int length)
		{
			if (length < 0) throw new DcmParseException("Negative length " + length);
			if (ins.CanSeek && !inflating && length > ins.Length - ins.Position)
				throw new DcmParseException(string.Format("Value of {0} bytes past the end of the stream", length));
			byte[] b = new byte[length];
			if (ReadUpTo(b, length) < length) throw new DcmParseException("Stream ends inside a value");
			return b;
		}
	}
}
