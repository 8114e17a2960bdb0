using static RenbeBex.server.Server;
using RenbeBex.net;

namespace RenbeBex.server
{
	/// <summary>
	/// Summary description for DcmHandlerI.
	/// </summary>
	public interface DcmHandlerI : HandlerI
	{
	   
	    /// <summary>
	    /// Listeners are added and removed one at a time.
	    /// </summary>
	    void AddAssociationListener(AssociationListenerI l);
	    void RemoveAssociationListener(AssociationListenerI l);
	}
}
