/*
 * Holds DICOM tags as long constants, group number in the upper 16 bits and element number in the
 * lower 16, so 0x00100020 is group 0010, element 0020. The private constructor keeps the class
 * from being instantiated; it serves only as a holder for these values.
 */
namespace RenbeBex.raw
{
	/// <summary>
	/// The tags of the Basic Directory IOD (PS3.3 F.3) and of the patient, study, series and image
	/// directory records that DicomDIR writes and reads.
	/// </summary>
	public sealed class TagDictionary
	{
		private TagDictionary() {}

		/// <summary>
		/// Tags in group 0004 belong to the directory structure: file-set identity, root record
		/// offsets and the fields of each directory record.
		/// </summary>
		public const long FILE_SET_ID = 0x00041130L;
		public const long OFFSET_OF_THE_FIRST_DIRECTORY_RECORD_OF_THE_ROOT_DIRECTORY_ENTITY = 0x00041200L;
		public const long OFFSET_OF_THE_LAST_DIRECTORY_RECORD_OF_THE_ROOT_DIRECTORY_ENTITY = 0x00041202L;
		public const long PI_FILE_SET_CONSISTENCY_FLAG = 0x00041212L;
		public const long DIRECTORY_RECORD_SEQUENCE = 0x00041220L;
		public const long OFFSET_OF_THE_NEXT_DIRECTORY_RECORD = 0x00041400L;
		/// <summary>Record In-use Flag: FFFFH for a record in use.</summary>
		public const long OFFSET_IN_DIRECTORY_RECORD = 0x00041410L;
		public const long OFFSET_OF_REFERENCED_LOWER_LEVEL_DIRECTORY_OR_FILE_ID = 0x00041420L;
		public const long DIRECTORY_RECORD_TYPE = 0x00041430L;
		public const long REFERENCED_FILE_ID = 0x00041500L;
		public const long REFERENCED_SOP_CLASS_UID_IN_FILE = 0x00041510L;
		public const long REFERENCED_SOP_INSTANCE_UID_IN_FILE = 0x00041511L;
		public const long TRANSFER_SYNTAX_UID_IN_FILE = 0x00041512L;
		/// <summary>
		/// From here on the tags are ordinary data elements from groups 0008, 0010, 0020 and 0028,
		/// kept in ascending tag order.
		/// </summary>
		public const long SPECIFIC_CHARACTER_SET = 0x00080005L;
		public const long IMAGE_TYPE = 0x00080008L;
		public const long STUDY_DATE = 0x00080020L;
		public const long STUDY_TIME = 0x00080030L;
		public const long ACCESION_NUMBER = 0x00080050L;
		public const long MODALITY = 0x00080060L;
		public const long STUDY_DESCRIPTION = 0x00081030L;
		public const long SERIES_DESCRIPTION = 0x0008103EL;
		public const long REFERENCED_IMAGE_SEQUENCE = 0x00081140L;
		public const long PATIENT_NAME = 0x00100010L;
		public const long PATIENT_ID = 0x00100020L;
		public const long PATIENT_BIRTH_DATE = 0x00100030L;
		public const long PATIENT_SEX = 0x00100040L;
		public const long STUDY_INSTANCE_UID = 0x0020000DL;
		public const long SERIES_INSTANCE_UID = 0x0020000EL;
		public const long STUDY_ID = 0x00200010L;
		public const long SERIES_NUMBER = 0x00200011L;
		public const long IMAGE_NUMBER = 0x00200013L;
		public const long IMAGE_POSITION = 0x00200032L;
		public const long IMAGE_ORIENTATION = 0x00200037L;
		public const long FRAME_OF_REFERENCE_UID = 0x00200052L;
		public const long ROWS = 0x00280010L;
		public const long COLUMNS = 0x00280011L;
		public const long PIXEL_SPACING = 0x00280030L;
	}
}
