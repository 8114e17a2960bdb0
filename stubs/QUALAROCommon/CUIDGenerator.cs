// Replacement for the maker's QUALAROCommon.CUIDGenerator: unique UIDs under gInstitution.gMachine.
using System;
using System.Diagnostics;
using System.Threading;

namespace QUALAROCommon
{
    public class CUIDGenerator
    {
        public static string gInstitution = "1.2.826.0.1.3680043.2.403.1";
        public static string gMachine = "1";
        private static long counter;

        /// <summary>
        /// root.machine.process.time.counter, cut from the time part (never the root) to maxLength.
        /// </summary>
        public static string GetUID(int maxLength)
        {
            string root = gInstitution + "." + gMachine + ".";
            string unique = string.Format("{0}.{1}.{2}", Process.GetCurrentProcess().Id,
                DateTime.UtcNow.Ticks, Interlocked.Increment(ref counter));
            if (root.Length + unique.Length > maxLength)
                unique = unique.Substring(unique.Length - (maxLength - root.Length)).TrimStart('.', '0');
            if (unique.Length == 0 || root.Length >= maxLength)
                throw new ArgumentOutOfRangeException("maxLength", "too short for a UID under " + root);
            return root + unique;
        }
    }
}
