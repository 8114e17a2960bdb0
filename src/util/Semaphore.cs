/*
 * Counting semaphore on Monitor: ObtainResource waits for a nonzero count and takes one;
 * ReleaseResource adds one and wakes one waiter.
 */
using System;

namespace RenbeBex.util
{
	public class Semaphore 
	{
		Int32 count;

		readonly Int32 MAX_SEMAPHORE_WAIT;

		public Semaphore(Int32 count)
		{
			MAX_SEMAPHORE_WAIT = 1800000; //30 min 
			this.count = count;
		}

		public void ObtainResource() 
		{
			lock (this)
			{
				while (count == 0)
				{
					// Each wait lasts up to 30 minutes; the loop rechecks the count after waking,
					// and a timed-out wait throws SemaphoreException.
					Boolean notOutOfTime = System.Threading.Monitor.Wait(this, MAX_SEMAPHORE_WAIT);
					if(!notOutOfTime)
					{
						throw new SemaphoreException( 
							String.Format(@"Timeout waiting for semaphore after {0} milliseconds, or no "
						, MAX_SEMAPHORE_WAIT));
					}
				} //end while
				--count;
			}//end lock
		} //end ObtainResource

		public void ReleaseResource() 
		{
			lock(this)
			{
				++count;
				System.Threading.Monitor.Pulse(this);
			}
		}
	}//end class semaphore
}//end namespace RenbeBex.util
