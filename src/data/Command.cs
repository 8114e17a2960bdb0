/*
 * Builds and reads DIMSE command sets. The Init methods fill a new Command with the command field,
 * the message ID and the class and instance UIDs for one kind of request, then return it for
 * chaining. InitRSP derives a response from a request. Read and ToBytes convert between bytes and
 * a Command using ENCODING, and the property getters return -1 or null when an element is missing.
 */
using System.IO;
using RenbeBex.util;

namespace RenbeBex.data
{
	/// <summary>
	/// A DIMSE command set (PS3.7 9.3, 10.3): group 0000 elements, always encoded in implicit VR
	/// little endian with its group length.
	/// </summary>
	public class Command : Dataset
	{
		/// <summary>
		/// A response sets the RSP bit over the request's code; for example, N_CREATE_RQ 0x0140
		/// answers as 0x8140.
		/// </summary>
		public const int C_STORE_RQ = 0x0001, C_GET_RQ = 0x0010, C_FIND_RQ = 0x0020, C_MOVE_RQ = 0x0021,
			C_ECHO_RQ = 0x0030, N_EVENT_REPORT_RQ = 0x0100, N_GET_RQ = 0x0110, N_SET_RQ = 0x0120,
			N_ACTION_RQ = 0x0130, N_CREATE_RQ = 0x0140, N_DELETE_RQ = 0x0150, C_CANCEL_RQ = 0x0FFF,
			RSP = 0x8000;
		/// <summary>
		/// This value in CommandDataSetType means that no data set follows; HasDataset treats a
		/// missing element the same way.
		/// </summary>
		public const int NO_DATASET = 0x0101;

		internal const long AFFECTED_SOP_CLASS_UID = 0x00000002L, REQUESTED_SOP_CLASS_UID = 0x00000003L,
			COMMAND_FIELD = 0x00000100L, MESSAGE_ID = 0x00000110L, MESSAGE_ID_RESPONDED_TO = 0x00000120L,
			AFFECTED_SOP_INSTANCE_UID = 0x00001000L,
			REQUESTED_SOP_INSTANCE_UID = 0x00001001L, ATTRIBUTE_IDENTIFIER_LIST = 0x00001005L;

		/// <summary>
		/// Little endian, implicit VR, not deflated, no encapsulation, and SkipGroupLen false, so
		/// WriteElements writes the group 0000 length ahead of the elements.
		/// </summary>
		internal static readonly DcmEncodeParam ENCODING =
			new DcmEncodeParam(ByteOrder.LITTLE_ENDIAN, false, false, false, false, false, false);

		/// <summary>
		/// The -1 default marks a missing element, so a stored 0 can still be told apart from an
		/// absent one.
		/// </summary>
		public int CommandField { get { return GetInt(COMMAND_FIELD, -1); } }
		public int MessageID { get { return GetInt(MESSAGE_ID, -1); } }
		public int MessageIDToBeingRespondedTo { get { return GetInt(MESSAGE_ID_RESPONDED_TO, -1); } }
		public string AffectedSOPClassUID { get { return GetString(AFFECTED_SOP_CLASS_UID); } }
		public string RequestedSOPClassUID { get { return GetString(REQUESTED_SOP_CLASS_UID); } }
		public string AffectedSOPInstanceUID { get { return GetString(AFFECTED_SOP_INSTANCE_UID); } }
		public string RequestedSOPInstanceUID { get { return GetString(REQUESTED_SOP_INSTANCE_UID); } }
		public int Status { get { return GetInt(Tags.Status, -1); } }

		public bool IsRequest
		{
			// A missing command field gives -1, which has every bit set, so such a command counts
			// as a response.
			get { return (CommandField & RSP) == 0; }
		}

		public bool HasDataset
		{
			get { return GetInt(Tags.CommandDataSetType, NO_DATASET) != NO_DATASET; }
		}

		/// <summary>
		/// The first value of the tag as an integer, or defaultValue when it is missing.
		/// </summary>
		public int GetInt(long tag, int defaultValue)
		{
			// GetString returns null for an empty value as well as a missing one, so both give
			// defaultValue; otherwise the value is parsed as a double and truncated, so "3.7"
			// gives 3.
			return GetString(tag) == null ? defaultValue : GetInteger(tag);
		}

		private Command Init(int field, int msgId, long cuidTag, string cuid, long iuidTag, string iuid)
		{
			PutUS(COMMAND_FIELD, field);
			// Responses keep the answered ID under Message ID Being Responded To, and requests
			// keep theirs under Message ID.
			PutUS(field >= RSP ? MESSAGE_ID_RESPONDED_TO : MESSAGE_ID, msgId);
			// A null UID leaves its element unset.
			if (cuid != null) PutUI(cuidTag, cuid);
			if (iuid != null) PutUI(iuidTag, iuid);
			return this;
		}

		public Command InitNCreateRQ(int msgId, string cuid, string iuid)
		{
			// N-CREATE and N-EVENT-REPORT name their targets with the Affected tags, while N-SET,
			// N-DELETE, N-ACTION and N-GET use the Requested tags.
			return Init(N_CREATE_RQ, msgId, AFFECTED_SOP_CLASS_UID, cuid, AFFECTED_SOP_INSTANCE_UID, iuid);
		}

		public Command InitNSetRQ(int msgId, string cuid, string iuid)
		{
			return Init(N_SET_RQ, msgId, REQUESTED_SOP_CLASS_UID, cuid, REQUESTED_SOP_INSTANCE_UID, iuid);
		}

		public Command InitNDeleteRQ(int msgId, string cuid, string iuid)
		{
			return Init(N_DELETE_RQ, msgId, REQUESTED_SOP_CLASS_UID, cuid, REQUESTED_SOP_INSTANCE_UID, iuid);
		}

		public Command InitNActionRQ(int msgId, string cuid, string iuid, int actionTypeId)
		{
			Init(N_ACTION_RQ, msgId, REQUESTED_SOP_CLASS_UID, cuid, REQUESTED_SOP_INSTANCE_UID, iuid);
			PutUS(Tags.ActionTypeID, actionTypeId);
			return this;
		}

		/// <summary>
		/// attributeIds: the tags asked for (all attributes when null or empty).
		/// </summary>
		public Command InitNGetRQ(int msgId, string cuid, string iuid, int[] attributeIds)
		{
			Init(N_GET_RQ, msgId, REQUESTED_SOP_CLASS_UID, cuid, REQUESTED_SOP_INSTANCE_UID, iuid);
			// Each tag becomes eight hex digits joined by backslashes; FromString then splits each
			// one into group and element, so 0x12345678 gives "12345678", which is stored as group
			// 0x1234 and element 0x5678.
			if (attributeIds != null && attributeIds.Length > 0)
				PutXX(ATTRIBUTE_IDENTIFIER_LIST, VRs.AT, string.Join("\\", System.Array.ConvertAll(attributeIds, a => a.ToString("X8"))));
			return this;
		}

		public Command InitNEventReportRQ(int msgId, string cuid, string iuid, int eventTypeId)
		{
			Init(N_EVENT_REPORT_RQ, msgId, AFFECTED_SOP_CLASS_UID, cuid, AFFECTED_SOP_INSTANCE_UID, iuid);
			PutUS(Tags.EventTypeID, eventTypeId);
			return this;
		}

		/// <summary>
		/// The response to rq: its command field with the response bit, the message ID it answers,
		/// its SOP class and instance as affected ones, status Success.
		/// </summary>
		public Command InitRSP(Command rq)
		{
			// The response always uses the Affected tags, taking the request's Affected UID first
			// and its Requested UID second. A request without a message ID gives -1, which the US
			// conversion stores as 65535.
			Init(rq.CommandField | RSP, rq.MessageID, AFFECTED_SOP_CLASS_UID, rq.AffectedSOPClassUID ?? rq.RequestedSOPClassUID,
				AFFECTED_SOP_INSTANCE_UID, rq.AffectedSOPInstanceUID ?? rq.RequestedSOPInstanceUID);
			// Put replaces by tag, so a caller can overwrite this Success status with another
			// PutUS.
			PutUS(Tags.Status, dict.Status.Success);
			return this;
		}

		internal static Command Read(byte[] bytes)
		{
			Command cmd = new Command();
			// A stop tag of 0 reads to the end of the bytes.
			cmd.ReadDataset(new MemoryStream(bytes), ENCODING, 0);
			return cmd;
		}

		internal byte[] ToBytes()
		{
			MemoryStream ms = new MemoryStream();
			WriteDataset(ms, ENCODING);
			return ms.ToArray();
		}

		public override string ToString()
		{
			// Masking with 0xFFFF shows a missing status (-1) as FFFF.
			return string.Format("cmd 0x{0:X4} msgId {1} status {2:X4} class {3} instance {4}", CommandField,
				IsRequest ? MessageID : MessageIDToBeingRespondedTo, Status & 0xFFFF,
				AffectedSOPClassUID ?? RequestedSOPClassUID, AffectedSOPInstanceUID ?? RequestedSOPInstanceUID);
		}
	}
}
