namespace RenbeBex.data
{
    using System;
    using System.Collections;


	
    /// <summary>
	/// This class is part of the <code>Patient</code> ArrayList.<p> 
	/// All files which hold images will be referenced in "dicomdir". Each image will consist of a hierarchicaly ordered table.
	/// <code>Study</code> may hold multiple <code>Series</code>.
	/// </summary>
	/// <seealso cref="RenbeBex.data.FileSet"/>
	/// <seealso cref="RenbeBex.data.Patient"/>
	/// <seealso cref="RenbeBex.data.Series"/>
	/// <seealso cref="RenbeBex.data.Instance"/>
    public class Study
    {
		private String studyInstanceUID;
		private String studyDate;
		private String studyTime;
		private String studyDescription;
		private ArrayList series;

		/// <summary>
		/// Constructor for Study.
		/// </summary>
		/// <param name="studyInstanceUID">
		/// Identifies or relates to a Study Information regardless of the number of SOP Instances.
		/// </param>
		/// <param name="series">
		/// ArrayList of <code>Series</code> objects. Contains reference information for all images in this Study.
		/// </param>
		public Study(String studyInstanceUID, ArrayList series)
		{
			// Date, time and description are only set through their properties and stay null
			// otherwise.
			this.studyInstanceUID = studyInstanceUID;
			// The list is kept by reference; a null list makes AddSeries throw.
			this.series = series;
		}

		/// <summary>
		/// Constructor for XML Serialization (MPPS processing).
		/// </summary>
		public Study ()
		{
			// Starts with an empty list so AddSeries works at once; every string stays null until
			// set.
			series = new ArrayList();
		}

		public String StudyInstanceUID
		{
			get{return studyInstanceUID;}
			set{studyInstanceUID = value;}
		}

		public String StudyDate
		{
			get{return studyDate;}
			set{studyDate = value;}
		}

		public String StudyTime
		{
			get{return studyTime;}
			set{studyTime = value;}
		}

		public String StudyDescription
		{
			get{return studyDescription;}
			set{studyDescription = value;}
		}

		public ArrayList Series
		{
			get{return series;}
			// Replacing the list drops all series added before; setting null makes AddSeries
			// throw.
			set{series = value;}
		}

		public void AddSeries(Series newSeries)
		{
			series.Add(newSeries);
		}
    }
}
