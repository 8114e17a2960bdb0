/*
 * Hands out statuses that another party places in a shared queue, with the shared semaphore
 * signalling when one is ready.
 */
using System.Collections;
using System.Diagnostics;
using System.Threading;
using RenbeBex.data;
using RenbeBex.net;

namespace RenbeBex.scu
{
	public class StoreSCUMonitor : IDicomServiceMonitor
	{
		/// <summary>
		/// 30 × 60 × 1000 = 1,800,000 ms, or 30 minutes.
		/// </summary>
		readonly int MAX_SEMAPHORE_WAIT = 30 * 60 * 1000; // milliseconds

		Queue queue;
		Semaphore semaphore;

	    public void Dispose()
	    {
	        Logator.Debug("StoreSCUMonitor.Dispose() being called");
	    }

	    public StoreSCUMonitor(Queue queue, Semaphore semaphore)
		{
			this.queue = queue;
			this.semaphore = semaphore;
		}
		
		public IDicomServiceStatus Next()
		{
			// The result is not checked, so after a timeout control reaches the empty-queue check
			// and throws.
			semaphore.WaitOne(MAX_SEMAPHORE_WAIT,false);
			
			Debug.Assert(queue != null);

			if (queue.Count == 0)
			{
				// No more valid statuses.  Abort.
				throw new System.InvalidOperationException("Empty queue");
			}
			
			return (IDicomServiceStatus) queue.Dequeue();
		}
	}
}
