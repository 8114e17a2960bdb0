using System;
using System.Net;
using System.IO;

namespace RenbeBex.util {
    /// <summary>
    /// This class allows reading fundamental types in network (big endian) byte order.
    /// It is not strictly necessary to use for the Associate messages but will be
    /// important for all the DIMSE messages. Lets you read fundamental types from
    /// a stream.</summary>
	public class BEBinaryReader : BinaryReader
	{
		public BEBinaryReader(System.IO.MemoryStream s) : base(s){
		}
	
		public override short ReadInt16()
		{
			// BinaryReader reads little-endian, so the swap restores wire order: bytes 01 02 read
			// as 0x0201 and come back as 0x0102 (258).
			return IPAddress.NetworkToHostOrder(base.ReadInt16());
		}
		
		public override int ReadInt32()
		{
			return IPAddress.NetworkToHostOrder(base.ReadInt32());
		}
		
		public override long ReadInt64()
		{
			return IPAddress.NetworkToHostOrder(base.ReadInt64());
		}
		
		public override float ReadSingle()
		{
			// Floats have no NetworkToHostOrder overload, so the little-endian read is
			// byte-reversed and the bits reinterpreted, mirroring the writer.
			byte[] temp = BitConverter.GetBytes(base.ReadSingle());
			System.Array.Reverse(temp);
			return BitConverter.ToSingle(temp, 0);
		}
		
		public override double ReadDouble()
		{
			byte[] temp = BitConverter.GetBytes(base.ReadDouble());
			System.Array.Reverse(temp);
			return BitConverter.ToDouble(temp, 0);
		}
	}
}
