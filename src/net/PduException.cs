/*
 * An IOException for PDU-level failures that also carries an AAbort object, set at construction
 * and exposed read-only through the AAbort property.
 */
using System;
using System.IO;

namespace RenbeBex.net
{
	public class PduException : IOException {
	    private AAbort abort;
	    
	    public virtual AAbort AAbort 
	    {
	        get
	        {
	            return abort;
	        }
	    }
	
	    public PduException(string msg, AAbort abort) : base(msg) {
	        this.abort = abort;
	    }
	
	    public PduException(string msg, Exception cause, AAbort abort) : base(msg, cause) {
	        this.abort = abort;
	    }
	}
}
