/*
 * Holds the DICOM UID strings the library uses as public string constants, and maps a UID back to
 * the name of its constant. GetName finds that name by reflection over the class's own fields, so
 * any constant added here is found by it as well.
 */
using System.Reflection;

namespace RenbeBex.data
{
	/// <summary>
	/// The UIDs the library names (PS3.6 Annex A).
	/// </summary>
	public sealed class UIDs
	{
		private UIDs() {}

		public const string Verification = "1.2.840.10008.1.1";
		public const string ImplicitVRLittleEndian = "1.2.840.10008.1.2";
		public const string ExplicitVRLittleEndian = "1.2.840.10008.1.2.1";
		public const string DeflatedExplicitVRLittleEndian = "1.2.840.10008.1.2.1.99";
		public const string ExplicitVRBigEndian = "1.2.840.10008.1.2.2";
		public const string JPEGBaseline = "1.2.840.10008.1.2.4.50";
		public const string JPEGExtended = "1.2.840.10008.1.2.4.51";
		public const string JPEGLossless = "1.2.840.10008.1.2.4.70";
		public const string JPEGLLSLossless = "1.2.840.10008.1.2.4.80";
		public const string MPEG2 = "1.2.840.10008.1.2.4.100";
		public const string RLELossless = "1.2.840.10008.1.2.5";
		public const string StorageCommitmentPushModel = "1.2.840.10008.1.20.1";
		public const string StorageCommitmentPushModel_InstanceUID = "1.2.840.10008.1.20.1.1";
		public const string ModalityPerformedProcedureStep = "1.2.840.10008.3.1.2.3.3";
		public const string SecondaryCaptureImageStorage = "1.2.840.10008.5.1.4.1.1.7";
		public const string EncapsulatedPDFSC = "1.2.840.10008.5.1.4.1.1.104.1";
		public const string EncapsulatedCDASC = "1.2.840.10008.5.1.4.1.1.104.2";

		/// <summary>
		/// The name of a UID listed here, or the UID itself.
		/// </summary>
		public static string GetName(string uid)
		{
			// Const fields are public static literal fields, so GetValue(null) yields their
			// string. For example, "1.2.840.10008.1.2.1" returns "ExplicitVRLittleEndian".
			foreach (FieldInfo f in typeof(UIDs).GetFields(BindingFlags.Public | BindingFlags.Static))
				if ((string)f.GetValue(null) == uid) return f.Name;
			// An unlisted UID, or null, comes back unchanged.
			return uid;
		}
	}
}
