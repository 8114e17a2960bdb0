using System.Runtime;

using RenbeBex.data;
using RenbeBex.net;

namespace RenbeBex
{
    /// <summary>
    /// Describes the LibrarySettings for the DCM Library.
    /// </summary>
    public sealed class LibrarySettings
    {
        #region private members

        /// <summary>
        /// Both flags are process-wide statics and default to off, so a change applies to every
        /// user of the library in the process.
        /// </summary>
        private static bool performanceCountersActive = false;
        private static bool forceGC = false;

        #endregion private members

        #region public properties

        /// <summary>
        /// Gets or sets a value indicating whether to use performance counters.
        /// </summary>
        public static bool PerformanceCountersActive
        {
            get
            {
                return LibrarySettings.performanceCountersActive;
            }
            set
            {
                LibrarySettings.performanceCountersActive = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to force garbage collection.
        /// </summary>
        public static bool ForceGarbageCollection
        {
            get
            {
                return LibrarySettings.forceGC;
            }
            set
            {
                LibrarySettings.forceGC = value;
            }
        }

        #endregion public properties

    } // end LibrarySettings
}; // end namespace RenbeBex
