/*
 * Exception type that Semaphore throws when waiting for a resource times out, with the usual
 * message and cause constructors.
 */
using System;

namespace RenbeBex.util
{
	public class SemaphoreException:Exception
	{
		public SemaphoreException():base() {}

		public SemaphoreException(String msg):base(msg) {}

		public SemaphoreException(String msg, Exception cause):base(msg, cause) {}

		public SemaphoreException(Exception cause):base("", cause) {}
	} //end class SemaphoreException
} //end namespace RenbeBex.util
