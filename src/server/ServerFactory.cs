/*
 * Single shared factory for servers and DICOM handlers; the private constructor leaves s_instance,
 * exposed by Instance, as the only instance, and each method passes its arguments to a
 * constructor.
 */
namespace RenbeBex.server
{
    public class ServerFactory
    {
        private ServerFactory() {}
        private static ServerFactory s_instance = new ServerFactory();
        public static ServerFactory Instance {get {return s_instance;}}

        public virtual Server newServer(Server.HandlerI handler)
        {
            return new Server(handler);
        }

        public virtual DcmHandlerI newDcmHandler(net.AcceptorPolicy policy,
            net.DcmServiceRegistry services, scp.IServer server)
        {
            return new DcmHandler(policy, services, server);
        }
    }

}
