using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace RenbeBex.PerformanceMonitor
{
	/// <summary>
	/// This class provides a high level interface to the DICOM protocol
	/// performance counters. 
	/// </summary>
	public sealed class DcmMonitor
	{
		/// <summary>
		/// Each member's integer value is its key in counterNames and counters, and the
		/// CONNECTIONS_* members are linked by the active-connection bookkeeping in Event.
		/// </summary>
		public enum Counter : int
		{
			INCOMING_CONNECTIONS_STARTED = 0,
			OUTGOING_CONNECTIONS_STARTED = 1,
			CONNECTIONS_CLOSED = 2,
			CONNECTIONS_ACTIVE = 3,
			A_ASSOCIATE_RQ_RE = 4,
			A_ASSOCIATE_RQ_SE = 5,
			A_ASSOCIATE_AC_RE = 6,
			A_ASSOCIATE_AC_SE = 7,
			A_ASSOCIATE_RJ_RE = 8,
			A_ASSOCIATE_RJ_SE = 9,
			P_DATA_TF_RE = 10,
			P_DATA_TF_SE = 11,
			A_RELEASE_RQ_RE = 12,
			A_RELEASE_RQ_SE = 13,
			A_RELEASE_RP_RE = 14,
			A_RELEASE_RP_SE = 15,
			A_ABORT_RE = 16,
			A_ABORT_SE = 17
		}

		/// <summary>
		/// Null means the counters are not set up yet. Event calls Initialize only while this is
		/// null, and Initialize sets it.
		/// </summary>
		private static string applicationName = null;

		private static Hashtable counterNames = new Hashtable();
		private static Hashtable counters = new Hashtable();

		private static string CATEGORY_NAME;
		private static string CATEGORY_HELP;

		private static CounterCreationDataCollection counterCollection;


		private DcmMonitor()
		{ }

		/// <summary>
		/// Every counter is NumberOfItems32, a raw 32-bit value that is set, incremented and
		/// decremented directly.
		/// </summary>
		private static void CreateCounter(string counterName, string counterHelp)
		{
			counterCollection.Add(new CounterCreationData(counterName, counterHelp,
				PerformanceCounterType.NumberOfItems32));
		}

	/// <summary>
	/// Builds the name table, replaces any existing category with a new one that has all eighteen
	/// counters, and opens a writable handle for each counter. It must run only once, because a
	/// second run would add duplicate keys to counterNames and throw; Event clears what a failed
	/// run left, so the next event runs it again.
	/// </summary>
	private static void Initialize()
			{	
			counterNames.Add(Counter.INCOMING_CONNECTIONS_STARTED,"Incoming connections started");
			counterNames.Add(Counter.OUTGOING_CONNECTIONS_STARTED,"Outgoing connections started");
			counterNames.Add(Counter.CONNECTIONS_CLOSED,"Connections closed");
			counterNames.Add(Counter.CONNECTIONS_ACTIVE,"Connections active");
			counterNames.Add(Counter.A_ASSOCIATE_RQ_RE,"A-ASSOCIATE-RQ received");
			counterNames.Add(Counter.A_ASSOCIATE_RQ_SE,"A-ASSOCIATE-RQ sent");
			counterNames.Add(Counter.A_ASSOCIATE_AC_RE,"A-ASSOCIATE-AC received");
			counterNames.Add(Counter.A_ASSOCIATE_AC_SE,"A-ASSOCIATE-AC send");
			counterNames.Add(Counter.A_ASSOCIATE_RJ_RE, "A-ASSOCIATE-RJ received");
			counterNames.Add(Counter.A_ASSOCIATE_RJ_SE, "A-ASSOCIATE-RJ sent");
			counterNames.Add(Counter.P_DATA_TF_RE,"P-DATA-TF received");
			counterNames.Add(Counter.P_DATA_TF_SE,"P-DATA-TF sent");
			counterNames.Add(Counter.A_RELEASE_RQ_RE, "A-RELEASE-RQ received");
			counterNames.Add(Counter.A_RELEASE_RQ_SE, "A-RELEASE-RQ sent");
			counterNames.Add(Counter.A_RELEASE_RP_RE, "A-RELEASE-RP received");
			counterNames.Add(Counter.A_RELEASE_RP_SE, "A-RELEASE-RP sent");
			counterNames.Add(Counter.A_ABORT_RE, "A-ABORT received");
			counterNames.Add(Counter.A_ABORT_SE, "A-ABORT sent");
			
			//Obtain application name
			bool createCounters = false;
			if (applicationName == null)
			{
				//Use the Entry Assembly to obtain the executable name
				Assembly entryAssembly = Assembly.GetEntryAssembly();

				// GetEntryAssembly returns null when there is no managed entry point, as under a
				// web host, so a fixed name is used instead.
				if (entryAssembly == null)
				{
						applicationName = "QUALAROWeb";
						CATEGORY_HELP = "Qualaro Dicom Layer Counters for assembly WebAccess";
						CATEGORY_NAME = applicationName + ".LansaNixLayer";
				}
						
				else
				{
					FileInfo fi = new FileInfo(entryAssembly.Location);
					// Removes the extension from the file name, so "Viewer.exe" becomes "Viewer"
					// and the category is "Viewer.LansaNixLayer".
					applicationName = fi.Name.Remove(fi.Name.Length - fi.Extension.Length,
					fi.Extension.Length);
					CATEGORY_HELP = "Qualaro Dicom Layer Counters for assembly <" + fi.FullName + ">";
					CATEGORY_NAME = applicationName + ".LansaNixLayer";
				}
				
				createCounters = true;
			}
			
			
			//Delete previous category if exists
			if(PerformanceCounterCategory.Exists(CATEGORY_NAME))
				PerformanceCounterCategory.Delete(CATEGORY_NAME);
			
			//Create the counters collection
			counterCollection = new CounterCreationDataCollection();
			
			//Set the counters names in the collection
			IDictionaryEnumerator counterNamesEnumerator = counterNames.GetEnumerator();

			// The Hashtable gives no fixed order, but the counters are matched by name, so the
			// order they are created in does not matter.
			while(counterNamesEnumerator.MoveNext())
			{
				CreateCounter(counterNamesEnumerator.Value.ToString(), "");
			}
			//Create the counter category (table) with all the counters in it
			PerformanceCounterCategory.Create(CATEGORY_NAME, CATEGORY_HELP, counterCollection);

			//Create a connection between the counter handlers and the counters
			//and store the handlers in a dictionary

			if(createCounters)
			{
				counterNamesEnumerator = counterNames.GetEnumerator();
				while(counterNamesEnumerator.MoveNext())
				{
					// The last argument, false, opens the counter for writing. Each handle is
					// stored under its enum key so that Event can look it up.
					PerformanceCounter counter = new PerformanceCounter(CATEGORY_NAME,counterNamesEnumerator.Value.ToString(),false);
					// Resets the value because the category was just recreated and each run starts
					// counting from zero.
					counter.RawValue = 0;
					counters.Add(counterNamesEnumerator.Key,counter);
				}
			}
		}


		
		/// <summary>
		/// Adds one to the given counter. Connection start and close events also adjust
		/// CONNECTIONS_ACTIVE. Nothing happens unless the code runs on .NET and performance
		/// counters are turned on in the library settings.
		/// </summary>
		public static void Event(Counter counterId)
		{
		if (QUALAROCommon.Utils.GetFramework() == QUALAROCommon.Utils.Framework.DotNET && LibrarySettings.PerformanceCountersActive)
            {

                // The lock makes setup and updates one at a time, so concurrent first calls cannot
                // both run Initialize.
                lock (counters)
                {
                    if(applicationName == null)
 					{
 						try
 						{
 							Initialize();
 						}
 						catch
 						{
 							applicationName = null;
 							counterNames.Clear();
 							counters.Clear();
 							throw;
 						}
 					}

                    ((PerformanceCounter)counters[counterId]).Increment();

                    // CONNECTIONS_ACTIVE goes up by one for each incoming or outgoing start and
                    // down by one for each close.
                    if (counterId == Counter.CONNECTIONS_CLOSED)
                        ((PerformanceCounter)counters[Counter.CONNECTIONS_ACTIVE]).Decrement();
                    else
                        if (counterId == Counter.INCOMING_CONNECTIONS_STARTED || counterId == Counter.OUTGOING_CONNECTIONS_STARTED)
                            ((PerformanceCounter)counters[Counter.CONNECTIONS_ACTIVE]).Increment();
                }
			}
		}
	}
}
