/*
 * Feeds find results to a caller one status per call to Next, or repeats a status handed in at
 * construction. In list mode every item is cast to Dimse and reported as a Pending status carrying
 * its dataset. Once the items run out, one Success status with no dataset follows. For example, a
 * two-item list yields pending, pending, success, and then the next call throws. The list's
 * enumerator is taken in the constructor, so the list should not change while results are read.
 */
using System;
using System.Collections;
using System.Diagnostics;
using RenbeBex.data;
using RenbeBex.dict;
using RenbeBex.net;

/// FindSCUMonitor ///////////////////////////////////
namespace RenbeBex.scu
{

    public class FindSCUMonitor : IDicomServiceMonitor
    {

        IEnumerator itr = null;
        ArrayList list = null;

        /// <summary>
        /// Used only when no list was given; it is then returned unchanged on every call.
        /// </summary>
        IDicomServiceStatus status = null;
        Boolean endList = false;

        public void Dispose()
        {
            Logator.Debug("FindSCUMonitor.Dispose() being called");
        }

        public FindSCUMonitor(ArrayList list)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            this.list = list;
            this.itr = list.GetEnumerator();
        }

        public FindSCUMonitor(IDicomServiceStatus status)
        {
            this.status = status;
        }

        public IDicomServiceStatus Next()
        {
            IDicomServiceStatus returnStatus = null;

            if (list != null)
            {
                Dimse dimse = null;
                DimseCStatus status = null;

                if (endList)
                {
                    throw new InvalidOperationException("Passed the end of ArrayList");
                }

                Command cmd = new Command();

                if (itr.MoveNext())
                {
                    // 0xFF00 is the DICOM Pending status, meaning more matches follow.
                    cmd.PutUS(Tags.Status, 0xFF00);
                    // Throws InvalidCastException if an item is not a Dimse.
                    dimse = (Dimse)itr.Current;
                    Logator.Info("Pending");
                    status = new DimseCStatus(cmd, dimse.Dataset);
                }
                else
                {
                    // Marks the end, so a further call throws instead of sending a second Success.
                    cmd.PutUS(Tags.Status, Status.Success);
                    endList = true;
                    Logator.Info("Success");
                    status = new DimseCStatus(cmd, null);
                }

                returnStatus = status;
            }
            else
            {
                // This is the field; the local of the same name exists only inside the list
                // branch.
                Debug.Assert(status != null, "Invalid status");
                Logator.Info("Status");
                returnStatus = status;
            }

            return returnStatus;
        }
    }
}
