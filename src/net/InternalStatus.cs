namespace RenbeBex.net
{
	/// <summary>
	/// Internal Status indicates an exceptional status resulting
	/// from a problem interal to the DICOM service.
	/// </summary>
	public class InternalStatus : IDicomServiceStatus
	{
		private string description;
		/// <summary>
		/// The description is stored as given and is only used by ToString.
		/// </summary>
		public InternalStatus(string description)
		{
			this.description = description;
		}

		public override string ToString()
		{
			return string.Format("*** Internal status *** description: {0} ", description);
		}
	}
}
