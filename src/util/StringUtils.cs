using System;
using System.Text.RegularExpressions;

namespace RenbeBex.util
{
	/// <summary>
	/// String helpers for DICOM values.
	/// </summary>
	public sealed class StringUtils
	{
		private static readonly Regex UID_FORMAT = new Regex(@"^(0|[1-9][0-9]*)(\.(0|[1-9][0-9]*))*$");

		private StringUtils() {}

		/// <summary>
		/// Returns the UID when it is valid (PS3.5 9.1: digits and dots, no leading zero in a
		/// component, at most 64 characters); throws ArgumentException otherwise.
		/// </summary>
		public static string CheckUID(string uid)
		{
			if (uid == null || uid.Length > 64 || !UID_FORMAT.IsMatch(uid))
				throw new ArgumentException("Invalid UID: " + uid);
			return uid;
		}
	}
}
