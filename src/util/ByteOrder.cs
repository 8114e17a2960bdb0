/*
 * Provides two shared byte-order instances; the private constructor means only these exist, so
 * callers can compare by reference, and ToString gives the name.
 */
namespace RenbeBex.util
{
	public class ByteOrder
	{
		private static readonly ByteOrder big_endian = new ByteOrder("BIG_ENDIAN");
		private static readonly ByteOrder little_endian = new ByteOrder("LITTLE_ENDIAN");
		string name;
    
		private ByteOrder(string name) 
		{
			this.name = name;
		}

		public static ByteOrder BIG_ENDIAN
		{
			get { return big_endian; }
		}

		public static ByteOrder LITTLE_ENDIAN
		{
			get { return little_endian; }
		}

		public override string ToString()
		{
			return name;
		}
	} //end class Byteorder
}//end namespace
