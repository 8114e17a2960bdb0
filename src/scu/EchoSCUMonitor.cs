/*
 * Supplies the status sequence for an echo request, built either from a finished status or from a
 * response command. Given a status, Next returns that same object on every call. Given a command,
 * Next returns one status wrapping it with no dataset, then throws on any later call.
 */
using System;
using RenbeBex.data;
using RenbeBex.net;

/// EchoSCUMonitor ///////////////////////////////////
namespace RenbeBex.scu
{

    public class EchoSCUMonitor : IDicomServiceMonitor
    {
        Command cmd;
        /// <summary>
        /// Set only in the command case, once its single status has been returned.
        /// </summary>
        Boolean endList = false;
        IDicomServiceStatus status;

        public void Dispose()
        {
            Logator.Debug("EchoSCUMonitor.Dispose() being called");
        }

        public EchoSCUMonitor(Command cmd)
        {
            this.cmd = cmd;
        }

        public EchoSCUMonitor(IDicomServiceStatus status)
        {
            this.status = status;
        }

        public IDicomServiceStatus Next()
        {
            IDicomServiceStatus returnStatus = null;

            if (endList)
            {
                throw new System.InvalidOperationException("Passed the Status end");
            }
            else if (status != null)
            {
                returnStatus = status;
            }
            else
            {
                // No dataset is attached, since this status carries only the command.
                returnStatus = new DimseCStatus(cmd, null);
                endList = true;
            }

            return returnStatus;
        }

    }
}
