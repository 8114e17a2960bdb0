/*
 * Declares association callbacks: Write and Received overloaded for PDUs and DIMSE messages, plus
 * Error and Close.
 */
using System;

namespace RenbeBex.net
{
	/// <summary>
	/// Summary description for AssociationListenerI.
	/// </summary>
	public interface  AssociationListenerI 
	{
	    void Write(Association src, PduI Pdu);
        void Received(Association src, PduI Pdu);
        void Write(Association src,Dimse dimse);
        void Received(Association src,Dimse dimse);
        void Error(Association src, Exception e);
        void Close(Association src);
    }
}
