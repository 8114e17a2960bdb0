using RenbeBex.net;

namespace RenbeBex.scu
{
	/// <summary>
	/// Summary description for IDimseObserver.
	/// </summary>
	public interface IDimseObserver
	{
        /// <summary>
        /// Called with each DIMSE message the observed component passes on.
        /// </summary>
        void Update (Dimse dimse);

	}
}
