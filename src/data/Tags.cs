using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace RenbeBex.data
{
	/// <summary>
	/// Tags the library names, as (group &lt;&lt; 16 | element). Names and VRs of every tag come from
	/// the DICOM data dictionary laid beside the assembly at dcmtk/dicom.dic.
	/// </summary>
	public sealed class Tags
	{
		private Tags() {}

		public const long ActionTypeID = 0x00001008L;
		public const long BitsAllocated = 0x00280100L;
		public const long BitsStored = 0x00280101L;
		public const long BurnedInAnnotation = 0x00280301L;
		public const long Columns = 0x00280011L;
		public const long CommandDataSetType = 0x00000800L;
		public const long ConversionType = 0x00080064L;
		public const long EncapsulatedDocument = 0x00420011L;
		public const long ErrorComment = 0x00000902L;
		public const long ErrorID = 0x00000903L;
		public const long EventTypeID = 0x00001002L;
		public const long FrameIncrementPointer = 0x00280009L;
		public const long HighBit = 0x00280102L;
		public const long ImageComments = 0x00204000L;
		public const long InstanceAvailability = 0x00080056L;
		public const long InstanceNumber = 0x00200013L;
		public const long Item = 0xFFFEE000L;
		public const long MIMETypeOfEncapsulatedDocument = 0x00420012L;
		public const long Manufacturer = 0x00080070L;
		public const long Modality = 0x00080060L;
		public const long MoveDestination = 0x00000600L;
		public const long PhotometricInterpretation = 0x00280004L;
		public const long PixelData = 0x7FE00010L;
		public const long PixelRepresentation = 0x00280103L;
		public const long PlanarConfiguration = 0x00280006L;
		public const long ReferencedSOPSequence = 0x00081199L;
		public const long ReferencedSeriesSequence = 0x00081115L;
		public const long RescaleIntercept = 0x00281052L;
		public const long RescaleSlope = 0x00281053L;
		public const long RetrieveAETitle = 0x00080054L;
		public const long Rows = 0x00280010L;
		public const long SOPClassUID = 0x00080016L;
		public const long SOPInstanceUID = 0x00080018L;
		public const long SamplesPerPixel = 0x00280002L;
		public const long SeqDelimitationItem = 0xFFFEE0DDL;
		public const long SeriesInstanceUID = 0x0020000EL;
		public const long SeriesNumber = 0x00200011L;
		public const long SpecificCharacterSet = 0x00080005L;
		public const long Status = 0x00000900L;
		public const long StudyInstanceUID = 0x0020000DL;
		public const long TransactionUID = 0x00081195L;
		public const long WindowCenter = 0x00281050L;
		public const long WindowWidth = 0x00281051L;
		public const long TransferSyntaxUID = 0x00020010L;
		public const long NumberOfFrames = 0x00280008L;
		public const long FrameTimeVector = 0x00181065L;
		public const long ModalityLUTSequence = 0x00283000L;
		public const long ItemDelimitationItem = 0xFFFEE00DL;

		private static Dictionary<long, string[]> dictionary;

		/// <summary>
		/// Loads dicom.dic once: "(gggg,eeee) VR Name VM Version" lines; range tags such as
		/// (60xx,3000) stand for their first group or element.
		/// </summary>
		private static Dictionary<long, string[]> Dictionary
		{
			get
			{
				if (dictionary != null) return dictionary;
				Dictionary<long, string[]> dict = new Dictionary<long, string[]>();
				string path = Path.Combine(Path.Combine(Path.GetDirectoryName(
					Assembly.GetExecutingAssembly().Location), "dcmtk"), "dicom.dic");
				if (File.Exists(path))
				{
					foreach (string line in File.ReadAllLines(path))
					{
						string[] f = line.Split('\t');
						if (f.Length < 3 || line.Length < 11 || line[0] != '(' || line[10] != ')') continue;
						long tag;
						string hex = line.Substring(1, 4) + line.Substring(6, 4);
						if (long.TryParse(hex.Replace('x', '0'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out tag)
							&& !dict.ContainsKey(tag))
							dict[tag] = new string[] { f[1], f[2] };
					}
				}
				return dictionary = dict;
			}
		}

		/// <summary>
		/// The tag's keyword, or "?" when the dictionary lacks it.
		/// </summary>
		public static string GetName(long tag)
		{
			string[] entry;
			return Dictionary.TryGetValue(tag, out entry) ? entry[1] : "?";
		}

		/// <summary>
		/// The tag's VR: group lengths are UL, items have none, tags the dictionary lacks are UN;
		/// its multi-VR entries take the first (pixel data OW, "US or SS" US).
		/// </summary>
		public static int GetVR(long tag)
		{
			if ((tag & 0xFFFF) == 0) return VRs.UL;
			if ((tag >> 16) == 0xFFFE) return VRs.NONE;
			string[] entry;
			if (!Dictionary.TryGetValue(tag, out entry)) return VRs.UN;
			switch (entry[0])
			{
				case "px": case "lt": return VRs.OW;
				case "ox": return VRs.OB;
				case "xs": return VRs.US;
				case "up": return VRs.UL;
				default: return VRs.ValueOf(entry[0]);
			}
		}

		/// <summary>
		/// "(gggg,eeee)".
		/// </summary>
		public static string ToString(long tag)
		{
			return string.Format("({0:X4},{1:X4})", (tag >> 16) & 0xFFFF, tag & 0xFFFF);
		}
	}
}
