namespace RenbeBex.dict
{
	/// <summary>
	/// DIMSE status codes (PS3.7 Annex C) the library names.
	/// </summary>
	public sealed class Status
	{
		private Status() {}

		public const int Success = 0x0000;
		public const int Cancel = 0xFE00;
		public const int NoSuchSOPClass = 0x0118;
		public const int NoSuchActionType = 0x0123;
		public const int UnrecognizedOperation = 0x0211;

		/// <summary>
		/// The status as four hex digits, e.g. "FE00".
		/// </summary>
		public static string ToHexString(int status)
		{
			return (status & 0xFFFF).ToString("X4");
		}
	}
}
