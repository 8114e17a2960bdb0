namespace RenbeBex.net
{
	/// <summary>
	/// Summary description for DimseListenerI.
	/// </summary>
	public interface DimseListenerI
	{
        /// <summary>
        /// Called with the association the DIMSE message arrived on.
        /// </summary>
        void  DimseReceived(Association assoc, Dimse dimse);
      
    }
}
