/*
 * Answers C-ECHO requests by setting the response command's status to success.
 */
namespace RenbeBex.net
{
    using RenbeBex.data;
    using RenbeBex.dict;


	
    class VerificationSCP : DcmServiceBase
	{
		public VerificationSCP()
		{
		}

		protected override void DoCEcho(
			ActiveAssociation assoc,
			Dimse rq,
			Command rspCmd)
		{
			rspCmd.PutUS(Tags.Status, Status.Success);
		}
	}
}
