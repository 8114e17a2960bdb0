/*
 * Holds, in one object, the queue, semaphore, list of files to store, connection, association
 * request, socket and association objects that a storing operation works with.
 */
using System.Net.Sockets;
using System.Collections;

using RenbeBex.data;
using RenbeBex.net;

using LansaNix;

using System.Threading;

namespace RenbeBex.scu
{
    class StoreArguments
    {

        public Queue queue = null;
        public Semaphore semaphore = null;
        public ArrayList filesToStore = null;
        public DICOMConnection connection;
        public AAssociateRQ assocRQ;
        public ActiveAssociation activeAssoc;
        public Association assoc;
        public Socket socket;

        /// <summary>
        /// The ref parameters are only read. The fields copy whatever the caller's variables hold
        /// at construction, so if the caller later assigns new objects to those variables, this
        /// instance does not see them.
        /// </summary>
        public StoreArguments(Queue queue, Semaphore semaphore, ArrayList filesToStore, DICOMConnection connection, AAssociateRQ assocRQ, ref Socket socket, ref Association assoc, ref ActiveAssociation activeAssoc)
        {
            this.queue = queue;
            this.semaphore = semaphore;
            this.filesToStore = filesToStore;
            this.connection = connection;
            this.assocRQ = assocRQ;
            this.socket = socket;
            this.assoc = assoc;
            this.activeAssoc = activeAssoc;
        }

    }
}
