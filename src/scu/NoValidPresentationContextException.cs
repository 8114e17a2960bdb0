/*
 * Signals that no valid presentation context was found. The parameterless constructor supplies a
 * fixed default message, and the cause-only constructor passes an empty message along with the
 * inner exception.
 */
using System;

namespace RenbeBex.scu
{
	/// <summary>
	/// Exception indicating no valid presentation contexts.
	/// </summary>
	public class NoValidPresentationContextException : Exception
	{
		public NoValidPresentationContextException() 
			: base("No Valid Presentation Context Exception") {}

		public NoValidPresentationContextException(string msg)
			: base(msg) {}

		public NoValidPresentationContextException(string msg, 
			Exception cause) : base(msg, cause) {}

		public NoValidPresentationContextException(Exception cause)
			: base("", cause) {}
	}
}
