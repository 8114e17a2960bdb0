namespace RenbeBex.data
{
    using RenbeBex.util;
    using System;
    using System.Collections;


	
    /// <summary>
	/// This class is part of the <code>FileSet</code>List.<br> 
	/// All files which hold images will be referenced in "dicomdir". Each image will consist of a hierarchicaly ordered table.
	/// <code>Patient</code> may hold multiple <code>Studies</code>s and will be the first object in the table.
	/// </summary>
	/// <seealso cref="RenbeBex.data.FileSet"/>
	/// <seealso cref="RenbeBex.data.Study"/>
	/// <seealso cref="RenbeBex.data.Series"/>
    public class Patient
    {
		private  String patientID;
		private String patientName;
		private  ArrayList studies;

		/// <summary>
		/// Constructor for a Patient object.
		/// </summary>
		/// <param name="patientID">
		/// Indicates the patient identification.
		/// </param>
		/// <param name="patientName">
		/// Indicates the name of the patient within the institution using the referenced image.
		/// </param>
		/// <param name="studies">
		/// Contains the Study objects that reference image information for this patient.
		/// </param>
		public Patient(String patientID, String patientName, ArrayList studies)
		{
			// The studies list is kept by reference, so changes made through it by the caller show
			// here.
			this.patientID = patientID;
			this.patientName = patientName;
			// A null list here makes AddStudy throw until Studies is set.
			this.studies = studies;
		}

		/// <summary>
		/// Non-param constructor for use by XML Serialized for MPPS processing.
		/// </summary>
		public Patient()
		{
			// Starts with an empty list so AddStudy works without setting Studies first; ID and
			// name stay null.
			studies = new ArrayList();

		}

		public String PatientID
		{
			get{return patientID;}
			set{patientID = value;}
		}

		public String PatientName
		{
			get{return patientName;}
			set{patientName = value;}
		}

		public ArrayList Studies
		{
			get{return studies;}
			// Replacing the list drops all studies added before.
			set{studies = value;}
		}

		public void AddStudy(Study newStudy)
		{
			studies.Add(newStudy);
		}

    }
}
