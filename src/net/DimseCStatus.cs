using RenbeBex.data;
using RenbeBex.dict;
using System;

namespace RenbeBex.net
{
    /// <summary>
    /// Dimse-C status
    /// </summary>
	public class DimseCStatus : IDicomServiceStatus 
	{
	    protected int statusCode;
	    protected Command cmd;
	    protected Dataset ds;
        /// <summary>
        /// cmd
        /// </summary>
	    public Command Cmd {
	       get {
	            return cmd;
	        }
	    }

        /// <summary>
        /// ds
        /// </summary>
	    public Dataset Ds {
	        get {
	            return ds;
	        }
	    }

        /// <summary>
        /// DimseCStatus
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="ds"></param>
	    public DimseCStatus(Command cmd, Dataset ds) {
	        // The references are kept as given, so Cmd and Ds return the same objects the caller
	        // supplied.
	        this.cmd = cmd;
	        this.ds = ds;
	    }

        /// <summary>
        /// toString
        /// </summary>
        /// <returns></returns>
	    public override String ToString() {
	        // The status is read from the command, with -1 used when the element is absent. A null
	        // cmd throws here.
	        int statusCode = cmd.GetInt(Tags.Status, -1);
			return string.Format("*** Dimse-C status *** {0}", Status.ToHexString(statusCode));
	     } 
	}
}
