namespace RenbeBex.data
{
    using System;
    using System.Collections;


 
    /// <summary>
	/// Represents a collection of data communicated in a &quot;dicomdir&quot;.<br> 
	/// A &quot;dicomdir&quot; contains a &quot;<i>File - Set</i>&quot; which holds <i>Records</i> that reference Dicom files.<br>
   	/// PS 3.10-2004 specifies that the data replicated in the "dicomdir" must match the data in the associated Dicom files.<p>
   	/// The following are hierarchically ordered List objects containing object data.They will, in turn, make up a Fileset object.<br>
   	///<blockquote>Patient > Study > Series > Instances</blockquote>
   	/// </summary>
  	/// <seealso cref="RenbeBex.data.Patient"/>
	/// <seealso cref="RenbeBex.data.Study"/>
	/// <seealso cref="RenbeBex.data.Series"/>
	/// <seealso cref="RenbeBex.data.Instance"/>
    public class FileSet
    {
		private String fileSetID;
		private ArrayList patients;
		
		/// <summary>
		/// Consructor for a FileSet.
		/// </summary>
		public FileSet()
        {
			// Starts with an empty list so AddPatient works at once; FileSetID stays null until
			// set.
			patients = new ArrayList();
        }

		/// <summary>
		/// The list is kept by reference, not copied; a null list makes AddPatient throw.
		/// </summary>
		public FileSet(String fileSetID, ArrayList patients)
		{
			this.fileSetID = fileSetID;
			this.patients = patients;
		}
        
		public String FileSetID
		{
			get{return fileSetID;}
			set{fileSetID = value;}
		}

		public ArrayList Patients
		{
			get{return patients;}
			// Replacing the list drops all earlier patients; setting null makes AddPatient throw.
			set{patients = value;}
		}

		public void AddPatient(Patient newPatient)
		{
			patients.Add(newPatient);
		}
    }
}
