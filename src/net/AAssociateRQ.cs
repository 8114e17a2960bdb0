/*
 * Builds and reads the A-ASSOCIATE-RQ and A-ASSOCIATE-AC PDUs. The shared base holds the AE
 * titles, the presentation contexts keyed by their ID and the user information, parses a PDU body
 * in Read and serialises everything in WriteTo. The two subclasses differ only in the PDU type
 * they write, and the request can also pick a free context ID. Read adds to the contexts the
 * instance already holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RenbeBex.util;

namespace RenbeBex.net
{
	/// <summary>
	/// What A-ASSOCIATE-RQ and -AC share (PS3.8 9.3.2, 9.3.3): AE titles, the application context,
	/// presentation contexts and the user information (maximum PDU length, implementation class
	/// UID and version name, extended negotiation).
	/// </summary>
	public abstract class AAssociateRQAC : PduI
	{
		public const string APPLICATION_CONTEXT = "1.2.840.10008.3.1.1.1";

		/// <summary>
		/// Because the list is sorted by ID, ListPresContext and WriteTo give the contexts in
		/// ascending ID order.
		/// </summary>
		protected readonly SortedList<int, PresContext> presContexts = new SortedList<int, PresContext>();
		protected readonly List<ExtNegotiation> extNegotiations = new List<ExtNegotiation>();

		public string CalledAET { get; set; }
		public string CallingAET { get; set; }
		/// <summary>
		/// The largest P-DATA-TF PDU its sender takes; 0: no limit.
		/// </summary>
		public int MaxPduLength { get; set; }
		public string ImplClassUID { get; set; }
		public string ImplVersionName { get; set; }

		protected AAssociateRQAC()
		{
			MaxPduLength = 16 * Const.KB;
			ImplClassUID = Implementation.ClassUID;
			ImplVersionName = Implementation.VersionName;
		}

		protected abstract int Type { get; }

		public void AddPresContext(PresContext pc)
		{
			// A context with an ID already present replaces the earlier one.
			presContexts[pc.pcid()] = pc;
		}

		public IList<PresContext> ListPresContext()
		{
			return presContexts.Values;
		}

		public PresContext GetPresContext(int pcid)
		{
			PresContext pc;
			return presContexts.TryGetValue(pcid, out pc) ? pc : null;
		}

		public void AddExtNegotiation(ExtNegotiation en)
		{
			extNegotiations.Add(en);
		}

		/// <summary>
		/// Reads the PDU body after its 6-byte header.
		/// </summary>
		internal void Read(byte[] body)
		{
			ByteBuffer bb = new ByteBuffer(body);
			// The body begins with 68 fixed bytes: the protocol version, which is read and
			// dropped, 2 reserved bytes, two 16-byte AE titles and 32 reserved bytes.
			bb.ReadInt16();
			bb.Skip(2);
			CalledAET = bb.ReadString(16).Trim();
			CallingAET = bb.ReadString(16).Trim();
			bb.Skip(32);
			while (bb.Position < bb.Length)
			{
				int type = bb.ReadByte();
				bb.ReadByte();
				// The cast to ushort keeps item lengths above 32767 from turning negative.
				int length = (ushort)bb.ReadInt16();
				// Item type 0x20 is a proposed context and 0x21 an answered one. The application
				// context item, 0x10, falls to Skip.
				if (type == 0x20 || type == 0x21)
					AddPresContext(new PresContext(type, bb, length));
				else if (type == 0x50)
					ReadUserInfo(bb, bb.Position + length);
				else
					bb.Skip(length);
			}
		}

		private void ReadUserInfo(ByteBuffer bb, long end)
		{
			// User information without a 0x51 sub-item therefore reads as no limit.
			MaxPduLength = 0;
			while (bb.Position < end)
			{
				int type = bb.ReadByte();
				bb.ReadByte();
				int length = (ushort)bb.ReadInt16();
				switch (type)
				{
					// This reads four bytes whatever length the sub-item states.
					case 0x51: MaxPduLength = bb.ReadInt32(); break;
					case 0x52: ImplClassUID = bb.ReadString(length); break;
					case 0x55: ImplVersionName = bb.ReadString(length); break;
					case 0x56: AddExtNegotiation(new ExtNegotiation(bb, length)); break;
					default: bb.Skip(length); break;
				}
			}
		}

		public void WriteTo(Stream outs)
		{
			ByteBuffer body = new ByteBuffer();
			body.Write((short)1);
			body.Write((short)0);
			body.Write(PadAET(CalledAET));
			body.Write(PadAET(CallingAET));
			body.Write(new byte[32]);
			// The application context item, type 0x10, goes before the presentation contexts.
			PresContext.WriteSubItem(body, 0x10, APPLICATION_CONTEXT);
			foreach (PresContext pc in presContexts.Values) pc.WriteTo(body);
			ByteBuffer user = new ByteBuffer();
			user.Write((byte)0x51);
			user.Write((byte)0);
			// The maximum length sub-item is type 0x51, a reserved byte, a length of 4, then the
			// value.
			user.Write((short)4);
			user.Write(MaxPduLength);
			PresContext.WriteSubItem(user, 0x52, ImplClassUID);
			foreach (ExtNegotiation en in extNegotiations) en.WriteTo(user);
			// The class UID is written in every case, but the version name only when it is set.
			if (ImplVersionName != null) PresContext.WriteSubItem(user, 0x55, ImplVersionName);
			// The collected sub-items are wrapped in one user information item, 0x50, which
			// carries their length.
			PresContext.WriteSubItem(body, 0x50, user.ToArray());
			Pdu.Write(outs, Type, body.ToArray());
		}

		private static string PadAET(string aet)
		{
			aet = aet ?? "";
			if (aet.Length > 16) throw new ArgumentException("AE title longer than 16 characters: " + aet);
			// Titles are padded with spaces to 16 characters, and Read trims the spaces off again.
			return aet.PadRight(16);
		}

		public string ToString(bool verbose)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("{0} calling {1} called {2} maxPDU {3} impl {4} {5}", GetType().Name, CallingAET, CalledAET,
				MaxPduLength, ImplClassUID, ImplVersionName);
			if (verbose)
				foreach (PresContext pc in presContexts.Values) sb.Append("\n  ").Append(pc);
			return sb.ToString();
		}

		public override string ToString()
		{
			return ToString(false);
		}
	}

	/// <summary>
	/// A-ASSOCIATE-RQ (PDU type 1).
	/// </summary>
	public class AAssociateRQ : AAssociateRQAC
	{
		protected override int Type { get { return 1; } }

		/// <summary>
		/// The next free presentation context ID (odd: 1, 3, 5...).
		/// </summary>
		public int NextPCID()
		{
			// For example, if IDs 1 and 3 are taken, the result is 5. Even IDs are never checked.
			int pcid = 1;
			while (presContexts.ContainsKey(pcid)) pcid += 2;
			return pcid;
		}
	}

	/// <summary>
	/// A-ASSOCIATE-AC (PDU type 2).
	/// </summary>
	public class AAssociateAC : AAssociateRQAC
	{
		protected override int Type { get { return 2; } }
	}
}
