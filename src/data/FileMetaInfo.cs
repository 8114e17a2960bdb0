using System.IO;
using System.Text;
using RenbeBex.util;

namespace RenbeBex.data
{
	/// <summary>
	/// File meta information (PS3.10 7.1): the group 0002 elements, always written in explicit VR
	/// little endian after the 128-byte preamble and "DICM", with their group length.
	/// </summary>
	public class FileMetaInfo : Dataset
	{
		private static readonly DcmEncodeParam META = new DcmEncodeParam(ByteOrder.LITTLE_ENDIAN, true, false, false, false, false, false);

		public byte[] Preamble { get; set; }

		public string TransferSyntaxUID
		{
			get { return GetString(Tags.TransferSyntaxUID); }
		}

		internal void Write(Stream outs)
		{
			byte[] preamble = Preamble != null && Preamble.Length == 128 ? Preamble : new byte[128];
			outs.Write(preamble, 0, 128);
			outs.Write(Encoding.ASCII.GetBytes("DICM"), 0, 4);
			WriteDataset(outs, META);
		}
	}
}
