/*
 * Declares one handler per DICOM message service: five C-services (store, get, find, move, echo)
 * and six N-services (create, set, get, delete, action, event report). Each handler gets the
 * active association and the request message.
 */
namespace RenbeBex.net
{
	/// <summary>
	/// Summary description for DcmServiceI.
	/// </summary>
	public interface DcmServiceI 
	{
        void c_store(ActiveAssociation assoc, Dimse rq);

        void c_get(ActiveAssociation assoc, Dimse rq);

        void c_find(ActiveAssociation assoc, Dimse rq);

        void c_move(ActiveAssociation assoc, Dimse rq);

        void c_echo(ActiveAssociation assoc, Dimse rq);

        void n_create(ActiveAssociation assoc, Dimse rq);

        void n_set(ActiveAssociation assoc, Dimse rq);

        void n_get(ActiveAssociation assoc, Dimse rq);
    
        void n_delete(ActiveAssociation assoc, Dimse rq);

        void n_action(ActiveAssociation assoc, Dimse rq);

        void n_event_report(ActiveAssociation assoc, Dimse rq);
    }
}
