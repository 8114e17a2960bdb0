namespace RenbeBex.data
{
    using RenbeBex.util;
    using System;
    using System.Collections;


	
    /// <summary>
	/// This class is part of the <code>Study</code>List.<p> 
	/// All files which hold images will be referenced in "dicomdir". Each image will consist of a hierarchicaly ordered table.
	/// <code>Series</code> hold multiple instance objects and will be the third object in the table.
   	/// </summary>
	/// <seealso cref="RenbeBex.data.FileSet"/>
	/// <seealso cref="RenbeBex.data.Patient"/>
    /// <seealso cref="RenbeBex.data.Study"/>
	/// <seealso cref="RenbeBex.data.Instance"/>
	public class Series
    {
		private String seriesInstanceUID;
		private String seriesDescription;
		private String modality;
		private ArrayList instances;

		/// <summary>
		/// Creates a Series object.
		/// </summary>
		public Series()
        {
			// Starts with an empty list so AddInstance works at once; all strings stay null.
			instances = new ArrayList();

        }

		/// <summary>
		/// Creates a Series object.
		/// </summary>
		/// <param name="seriesInstanceUID">UID indentifying SOP Instances in this Series.</param>
		/// <param name="instances">ArrayList of SOP instances.</param>
		public Series(String seriesInstanceUID, ArrayList instances)
		{
			// Description and modality are only set through their properties and stay null
			// otherwise.
			this.seriesInstanceUID = seriesInstanceUID;
			// The list is kept by reference; a null list makes AddInstance throw.
			this.instances = instances;
		}

		public String SeriesInstanceUID
		{
			get{return seriesInstanceUID;}
			set{seriesInstanceUID = value;}
		}

		public String SeriesDescription
		{
			get{return seriesDescription;}
			set{seriesDescription = value;}
		}

		public String Modality
		{
			get{return modality;}
			set{modality = value;}
		}

		public ArrayList Instances
		{
			get{return instances;}
			// Replacing the list drops all instances added before.
			set{instances = value;}
		}
		
		public void AddInstance(Instance newInstance)
		{
			instances.Add(newInstance);
		}
    }
}
