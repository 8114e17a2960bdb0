/*
 * Wraps a MemoryStream as a big-endian reader and writer. The empty constructor gives a growable
 * buffer for writing, and the array constructor gives a non-writable view for reading. Every read
 * that would pass the end throws EndOfStreamException instead of returning short data.
 */
using System;
using System.IO;
using System.Text;

namespace RenbeBex.util
{
	/// <summary>
	/// A growable byte buffer read and written in network (big endian) order, as the DICOM
	/// upper layer encodes its PDUs (PS3.8 9.3).
	/// </summary>
	public class ByteBuffer
	{
		private readonly MemoryStream ms;

		public ByteBuffer()
		{
			ms = new MemoryStream();
		}

		public ByteBuffer(byte[] data)
		{
			ms = new MemoryStream(data, false);
		}

		public long Position
		{
			get { return ms.Position; }
		}

		public long Length
		{
			get { return ms.Length; }
		}

		public int ReadByte()
		{
			int b = ms.ReadByte();
			if (b < 0) throw new EndOfStreamException("PDU shorter than its items");
			return b;
		}

		public short ReadInt16()
		{
			return (short)(ReadByte() << 8 | ReadByte());
		}

		public int ReadInt32()
		{
			// The low half is cast to ushort so its sign bit does not spread over the high half:
			// bytes 00 01 80 00 give 0x00018000, where without the cast the result would be
			// 0xFFFF8000.
			return ReadInt16() << 16 | (ushort)ReadInt16();
		}

		/// <summary>
		/// length ASCII characters, without trailing spaces and NULs.
		/// </summary>
		public string ReadString(int length)
		{
			byte[] b = new byte[length];
			Read(b, 0, length);
			return Encoding.ASCII.GetString(b).TrimEnd(' ', '\0');
		}

		public int Read(byte[] b, int offset, int length)
		{
			// A short read means the PDU ended early; the count is returned only when all length
			// bytes arrived.
			if (ms.Read(b, offset, length) < length) throw new EndOfStreamException("PDU shorter than its items");
			return length;
		}

		public void Skip(int length)
		{
			if (ms.Position + length > ms.Length) throw new EndOfStreamException("PDU shorter than its items");
			ms.Position += length;
		}

		public void Write(byte b)
		{
			ms.WriteByte(b);
		}

		public void Write(short s)
		{
			ms.WriteByte((byte)(s >> 8));
			ms.WriteByte((byte)s);
		}

		public void Write(int i)
		{
			Write((short)(i >> 16));
			Write((short)i);
		}

		public void Write(string s)
		{
			Write(Encoding.ASCII.GetBytes(s));
		}

		public void Write(byte[] b)
		{
			ms.Write(b, 0, b.Length);
		}

		public byte[] ToArray()
		{
			return ms.ToArray();
		}
	}
}
