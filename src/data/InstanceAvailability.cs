namespace RenbeBex.data
{
	/// <summary>
	/// Summary description for InstanceAvailability.
	/// </summary>
	public enum InstanceAvailability
	{
	    /// <summary>
	    /// Values are explicit, so reordering members keeps their numbers.
	    /// </summary>
	    ONLINE = 0,
	    NEARLINE = 1,
	    OFFLINE = 2,
	    UNAVAILABLE = 3
	}
}
