namespace RenbeBex
{
	/// <summary>
	/// Constants of the network jobs.
	/// </summary>
	public sealed class Const
	{
		private Const() {}

		public const int KB = 1024;
		public const string IMPLICIT_VR_LITTLE_ENDIAN = "1.2.840.10008.1.2";
		public const string INSTANCE_AVAILABILITY_NOTIFICATION_SOP_CLASS = "1.2.840.10008.5.1.4.33";
	}
}
