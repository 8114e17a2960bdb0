namespace RenbeBex.data
{
    /// <summary>
	/// This class is part of the <code>Series</code>List.<p> 
	/// All files which hold images will be referenced in "dicomdir". Each image will consist of a hierarchicaly ordered table.
	/// <code>Instance</code> is the last object in the table and will reference a commen image.
	/// </summary>
	/// <seealso cref="RenbeBex.data.FileSet"/>
	/// <seealso cref="RenbeBex.data.Patient"/>
	/// <seealso cref="RenbeBex.data.Study"/>
	/// <seealso cref="RenbeBex.data.Series"/>
    public class Instance
    {
		private string directoryRecordType;
		private string fileNamePath;
		private string sopInstanceUID;
		private string sopClassUID;
		private string transferSyntaxUID;

		/// <summary>
		/// Every field stays null until its property is set.
		/// </summary>
		public Instance()
		{
		}
		

		/// <summary>
		/// The three UIDs are not taken here and stay null until set.
		/// </summary>
		public Instance(string directoryRecordType, string fileNamePath) {
			this.directoryRecordType = directoryRecordType;
			this.fileNamePath = fileNamePath;
		}
		
		public  string DirectoryRecordType {
			get { 
				return directoryRecordType;
			}
			set { 
				directoryRecordType = value;
			}
		}
		
		public string FileNamePath {
			get { 
				return fileNamePath;
			}
			set { 
				fileNamePath = value;
			}
		}
		

		public string SopInstanceUID {
			get {
				return sopInstanceUID;
			}
			set {
				sopInstanceUID = value;
			}
		}
		
		public string SopClassUID {
			get {
				return sopClassUID;
			}
			set {
				sopClassUID = value;
			}
		}
		
		public string TransferSyntaxUID {
			get {
				return transferSyntaxUID;
			}
			set {
				transferSyntaxUID = value;
			}
		}
    }

	/// <summary>
	/// Adds availability and a retrieve AE title to the record fields it inherits.
	/// </summary>
	public class InstanceIAN : Instance {
		InstanceAvailability insAvailability;
		string retrieveAETitle;
		
		/// <summary>
		/// Every field, inherited ones included, stays at its default until set.
		/// </summary>
		public InstanceIAN() {}
		
		/// <summary>
		/// Only the two added fields are filled; record type, path and UIDs stay null until set.
		/// </summary>
		public InstanceIAN(InstanceAvailability insAvailability, string retrieveAETitle) {
			this.insAvailability = insAvailability;
			this.retrieveAETitle = retrieveAETitle; 	
		}


		public InstanceAvailability InsAvailability {
			get {
				return insAvailability;
			}
			set {
				insAvailability = value;
			}
		}
			
		public string RetrieveAETitle {
			get {
				return retrieveAETitle;
			}
			set {
				retrieveAETitle = value;
			}
		}
	}
}
