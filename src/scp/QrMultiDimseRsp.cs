using System;

using RenbeBex.net;
using RenbeBex.data;
using RenbeBex.dict;

namespace RenbeBex.scp 
{	
    /// <summary>
    /// Builds each reply of a multi-part response from the service monitor. It also acts as its own
    /// cancel listener.
    /// </summary>
    class QrMultiDimseRsp : DcmServiceBase.MultiDimseRsp, DimseListenerI {

        bool cancel = false;
        IDicomServiceMonitor serviceMonitor = null;

        public QrMultiDimseRsp( IDicomServiceMonitor serviceMonitor ) {
            
            Logator.Info("QrMultiDimseRsp.ctor()");
            this.serviceMonitor = serviceMonitor;
        }

        public void release() {
            Logator.Info("QrMultiDimseRsp.release()");
            serviceMonitor.Dispose();
        }

        /// <summary>
        /// Any message arriving here counts as a cancel; its content is not inspected.
        /// </summary>
        public void DimseReceived(Association assoc, Dimse dimse) {
            Logator.Info("QrMultiDimseRsp.DimseReceived()");
            // Never reset, so every later next call reports Cancel.
            cancel = true;
        }

        public Dataset next(ActiveAssociation assoc, Dimse rq, Command rspCmd) {

            
            if ( rspCmd == null )
                throw new ArgumentNullException("rspCmd");

            Logator.Info("QrMultiDimseRsp.next()");
            Dataset ds = null;

            if (cancel) 
            {
                // Returning null with Cancel status ends the reply stream without a dataset.
                rspCmd.PutUS( Tags.Status, Status.Cancel );
                return null;
            } //end if
            else
            {
                // Get object from monitor. This will
                // probably be a DimseCStatus object, but it could even 
                // be a tcp/ip notification that the connection has died.

                IDicomServiceStatus serviceStatus = serviceMonitor.Next();

                // A null result fails this test and ends in the final else branch.
                if (serviceStatus is DimseCStatus ) 
                {
                    DimseCStatus status = (DimseCStatus)serviceStatus;
                    Logator.Info(status.ToString());

                    ds = status.Ds;
                    Command cmd = status.Cmd;

                    // A status without a command leaves rspCmd unchanged.
                    if ( cmd != null ) 
                    {
                        // Populate with contents of command object
                        System.Collections.IEnumerator it = cmd.GetEnumerator();
                        while ( it.MoveNext() )
                            rspCmd.Put((DcmElement)it.Current);
                    }
                } //end if
                else 
                {
                    // Only C-DIMSE notifications are handled; ACSE and TCP/IP
                    // notifications cannot be reported to the SCU.

                    if (serviceStatus is AcseStatus) 
                    {
                        Logator.Info(serviceStatus.ToString());
                        Logator.Error("Not a C-DIMSE message. ACSE notification received instead.");
                        // Throwing aborts the reply, and no status goes back to the requester.
                        throw new InvalidOperationException();
                    }
                    else 
                    { 
                        // Checked only in debug builds. In release builds any other object,
                        // including null, just throws.
                        System.Diagnostics.Debug.Assert( serviceStatus is TcpIpStatus );

                        Logator.Info(serviceStatus.ToString());
                        Logator.Error("Not a C-DIMSE message. TCP/IP notification received instead.");
                        throw new InvalidOperationException();
                    } //not C-dimse
                } //end else
            } //end else
            // May be null when the status carries no dataset.
            return ds;
        } // end next()
        
        public DimseListenerI CancelListener {
            get {
                Logator.Info("QrMultiDimseRsp.CancelListener property called");
                // Returning itself routes cancel requests to DimseReceived.
                return this;
            }
        }
    }//end QrMultiDimseRsp 
}//end namespace RenbeBex.scp
