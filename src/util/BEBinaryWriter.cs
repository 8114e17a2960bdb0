using System;
using System.Net;
using System.IO;

namespace RenbeBex.util {
    /// <summary>
    /// This class allows writing fundamental types in network (big endian) byte order.
    /// It is not strictly necessary to use for the Associate messages but will be
    /// important for all the DIMSE messages. Lets you write fundamental types from the
    /// current stream to the underlying stream.</summary>
	public class BEBinaryWriter : BinaryWriter
	{
        public BEBinaryWriter(System.IO.MemoryStream s) : base(s) {
        }

        public override void Write(Int16 value) 
        {
            // HostToNetworkOrder swaps, and the little-endian base then writes the swapped value
            // low byte first, so 0x0102 goes out as 01 02.
            base.Write(IPAddress.HostToNetworkOrder(value));
        }
		
        public override void Write(Int32 value) 
        {
            base.Write(IPAddress.HostToNetworkOrder(value));
        }
		
        public override void Write(Int64 value)
        {
            base.Write(IPAddress.HostToNetworkOrder(value));
        }
		
        public override void Write(float value)
        {
            // Reversing the bytes and writing through the little-endian base puts the most
            // significant byte first, as ReadSingle expects.
            byte[] temp = BitConverter.GetBytes(value);
            System.Array.Reverse(temp);
            base.Write(BitConverter.ToSingle(temp, 0));		
        }

        public override void Write(double  value)
        {
            // Same reversal as for float, over eight bytes.
            byte[] temp = BitConverter.GetBytes(value);
            System.Array.Reverse(temp);
            base.Write(BitConverter.ToDouble(temp, 0));
        }
	}
}
