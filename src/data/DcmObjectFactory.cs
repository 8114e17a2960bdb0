namespace RenbeBex.data
{
	/// <summary>
	/// Makes commands and file meta information.
	/// </summary>
	public sealed class DcmObjectFactory
	{
		public static readonly DcmObjectFactory Instance = new DcmObjectFactory();

		private DcmObjectFactory() {}

		public Command NewCommand()
		{
			return new Command();
		}

		/// <summary>
		/// Meta information version 00 01, the three UIDs, and this implementation's class UID and
		/// version name.
		/// </summary>
		public FileMetaInfo NewFileMetaInfo(string sopClassUID, string sopInstanceUID, string transferSyntaxUID)
		{
			FileMetaInfo fmi = new FileMetaInfo();
			fmi.Put(new DcmElement(0x00020001L, VRs.OB, new byte[] { 0, 1 }));
			fmi.PutUI(0x00020002L, sopClassUID);
			fmi.PutUI(0x00020003L, sopInstanceUID);
			fmi.PutUI(Tags.TransferSyntaxUID, transferSyntaxUID);
			fmi.PutUI(0x00020012L, Implementation.ClassUID);
			fmi.PutSH(0x00020013L, Implementation.VersionName);
			return fmi;
		}
	}

	/// <summary>
	/// The parser factory the services hold; parsers are made with new DcmParser(stream).
	/// </summary>
	public sealed class DcmParserFactory
	{
		public static readonly DcmParserFactory Instance = new DcmParserFactory();

		private DcmParserFactory() {}
	}
}
