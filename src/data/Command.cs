namespace RenbeBex.data
{
	/// <summary>
	/// A DIMSE command set (PS3.7 9.3, 10.3): group 0000 elements.
	/// </summary>
	public class Command : Dataset
	{
	}
}
