using System;
using RenbeBex.net;
using RenbeBex.data;
using RenbeBex.server;
using RenbeBex.dict;
using RenbeBex.util;

namespace RenbeBex.scp {
    /// <summary>
    /// Class for creating a MPPS server. Should be treated just as the DicomServer.
    /// Implementations should provide a IPPSDataSource to back the server.
    /// </summary>
    public class MppsServer : DicomServer {
        private static ServerFactory srvFact = ServerFactory.Instance;
        private static AssociationFactory assocFact = AssociationFactory.Instance;
        private MPPSService mppsSCP;
        
        /// <summary>
        /// Initializes the server with the supplied IPPSDataSource instance.
        /// </summary>
        /// <exception cref="ArgumentNullException"> if no IPPSDataSource is supplied. </exception>
        public MppsServer(IPPSDataSource ppsManager) {
            if (ppsManager == null) {
                throw new ArgumentNullException("ppsManager");
            }
            // The registry must exist before InitServices binds into it.
            services = assocFact.NewDcmServiceRegistry();
            mppsSCP  = new MPPSService(ppsManager);
            // InitServices binds mppsSCP, so it has to run after the service is created.
            InitServices();
            // The same MPPSService instance is both bound in the registry and used as the server's
            // service.
            service  = mppsSCP;
        }

        /// <summary>
        /// Register necessary 'DcmService' objects in the 'DcmServiceRegistry'.
        /// </summary>
        private void InitServices() {
            // Routes Modality Performed Procedure Step requests to mppsSCP.
            services.Bind(UIDs.ModalityPerformedProcedureStep, mppsSCP);
        }
    }
}
