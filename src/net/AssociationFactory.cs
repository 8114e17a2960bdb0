/*
 * A single shared instance, reached through Instance, builds fresh negotiation and message objects
 * with fixed defaults; each method only calls a constructor.
 */
using RenbeBex.data;

namespace RenbeBex.net
{
	/// <summary>
	/// Makes association requests, presentation contexts, messages and service registries.
	/// </summary>
	public sealed class AssociationFactory
	{
		public static readonly AssociationFactory Instance = new AssociationFactory();

		private AssociationFactory() {}

		public AAssociateRQ NewAAssociateRQ()
		{
			return new AAssociateRQ();
		}

		public PresContext NewPresContext(int pcid, string asuid, string[] tsuids)
		{
			// 0x20 marks a proposed item; the result starts at 0 because only the peer's answer
			// sets it.
			return new PresContext(0x20, pcid, 0, asuid, tsuids);
		}

		public Dimse NewDimse(int pcid, Command cmd)
		{
			return new Dimse(pcid, cmd, null, null);
		}

		public Dimse NewDimse(int pcid, Command cmd, Dataset ds)
		{
			return new Dimse(pcid, cmd, ds, null);
		}

		public Dimse NewDimse(int pcid, Command cmd, DataSourceI src)
		{
			return new Dimse(pcid, cmd, null, src);
		}

		public DcmServiceRegistry NewDcmServiceRegistry()
		{
			return new DcmServiceRegistry();
		}
	}
}
