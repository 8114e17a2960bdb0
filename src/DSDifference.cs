using System.Collections;
using RenbeBex.data;
using RenbeBex.dict;

namespace RenbeBex
{
	/// <summary>
	/// Different representations of Dataset differences for two DICOM files
	/// </summary>
	public class DSDifference
	{
		public string file1;
		public string file2;

		public string sopInstanceUid1;
		public string sopInstanceUid2;
		
		/// <summary>
		/// Dataset containing attributes present in the first DICOM file but not in the second one
		/// </summary>
		public Dataset AminusB;

		/// <summary>
		/// Dataset containing attributes present in the second DICOM file but not in the first one
		/// </summary>
		public Dataset BminusA;

		/// <summary>
		/// Dataset containing the attributes of the first DICOM file that differ from those in the 
		/// second one
		/// </summary>
		public Dataset AdiffersB;

		/// <summary>
		/// Dataset containing the attributes of the second DICOM file that differ from those in the 
		/// first one
		/// </summary>
		public Dataset BdiffersA;

		/// <summary>
		/// Absolute mean difference between the stored values of the two DICOM files
		/// </summary>
		public double RestSV=0;
		/// <summary>
		/// Absolute mean difference between the Modality LUT values of the two DICOM files
		/// </summary>
		public double RestMV=0;
		/// <summary>
		/// Absolute mean difference between the VOI LUTs of the two DICOM files
		/// </summary>
		public double[] RestVV=null;
		/// <summary>
		/// RestPV does not appear in the report that ToString builds.
		/// </summary>
		public double RestPV=0;


		/// <summary>
		/// Lists attributes found in only one file, attributes whose values differ, and pixel value
		/// differences above zero, under a header that says whether any differences were found.
		/// Null datasets and zero means are left out.
		/// </summary>
		public override string ToString()
		{
			string difs="";
			if(AminusB!=null)
			{
				int count = 0;
				IEnumerator i = AminusB.GetEnumerator();
				string dif="";
				while(i.MoveNext())
				{
					DcmElement de = i.Current as DcmElement;
					// The element's text is expected to contain '[', and the value is the part
					// after the first one. Text with no '[' makes vals[1] throw.
					string[] vals=de.ToString().Split('[');
					long tag = de.TagValue();
					// The first 11 characters of the element text are taken as its tag label, so
					// shorter text throws.
					dif+="\t\t"+de.ToString().Substring(0,11)+" "+Tags.GetName(tag)+" ["+vals[1]+"\r\n";
					count++;
				}
				if(count>0)
					difs+="\t* Attributes in FILE 1 ONLY ("+count+")\r\n"+dif;
			}
			if(BminusA!=null)
			{
				int count = 0;
				IEnumerator i = BminusA.GetEnumerator();
				string dif="";
				while(i.MoveNext())
				{
					DcmElement de = i.Current as DcmElement;
					string[] vals=de.ToString().Split('[');
					long tag = de.TagValue();
					dif+="\t\t"+de.ToString().Substring(0,11)+" "+Tags.GetName(tag)+" ["+vals[1]+"\r\n";
					count++;
				}
				if(count>0)
					difs+="\t* Attributes in FILE 2 ONLY ("+count+")\r\n"+dif;
			}
			if(AdiffersB!=null)
			{
				int count = 0;
				IEnumerator i = AdiffersB.GetEnumerator();
				// BdiffersA is walked in step with AdiffersB, so both must be non-null and hold
				// matching elements in the same order.
				IEnumerator j = BdiffersA.GetEnumerator();
				string dif="";
				while(i.MoveNext())
				{
					j.MoveNext();
					DcmElement de1 = i.Current as DcmElement;
					DcmElement de2 = j.Current as DcmElement;
					long tag = de1.TagValue();
					// Sequence elements are marked as SQ only, and their values are not shown.
					if(de1 is SQElement)
						dif+="\t\t"+de1.ToString().Substring(0,11)+" "+Tags.GetName(tag)+" is SQ\r\n";
					else
					{
						string[] vals1=de1.ToString().Split('[');
						string[] vals2=de2.ToString().Split('[');
						dif+="\t\t"+de1.ToString().Substring(0,11)+" "+Tags.GetName(tag)+
							"\r\n\t\t\t In FILE 1 value is ["+vals1[1]+"\r\n\t\t\t In FILE 2 value is ["+vals2[1]+"\r\n";
					}
					count++;
				}
				if(count>0)
					difs+="\t* Attributes having different contents ("+count+")\r\n"+dif;
			}
			if(RestSV>0)
				difs+="\t* Stored Values (SV) have differences (Mean absolute difference: "+RestSV+")\r\n";
			if(RestMV>0)
				difs+="\t* Modality LUT Values (MV) have differences (Mean absolute difference: "+RestMV+")\r\n";
			if(RestVV!=null)
			{
				// Each VOI LUT has its own entry, and only the ones with a mean difference above
				// zero are reported.
				for(int i=0;i<RestVV.Length;i++)
				if(RestVV[i]>0)
					difs+="\t* VOI LUT Values (VV) have differences (Mean absolute difference: "+RestVV[i]+")\r\n";
			}

			if(difs!="")
				difs="Comparing files: DIFFERENCES FOUND - SEE DETAILS\r\n\tFILE1: "+file1+" (SOPInstanceUID: "+sopInstanceUid1+")"+
					"\r\n\tFILE2: "+file2+" (SOPInstanceUID: "+sopInstanceUid2+")\r\n"+difs;
			else
				difs="Comparing files: NO DIFFERENCES FOUND\r\n\tFILE1: "+file1+" (SOPInstanceUID: "+sopInstanceUid1+")"+
					"\r\n\tFILE2: "+file2+" (SOPInstanceUID: "+sopInstanceUid2+")\r\n";
			return difs;
		}
	}
}
