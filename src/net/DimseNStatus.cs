/*
 * Wraps a Dimse message as a service status whose ToString shows the command's Status value in
 * hex.
 */
namespace RenbeBex.net
{
    public class DimseNStatus : IDicomServiceStatus
    {
        protected int statusCode;
        protected Dimse dimse;


        public Dimse Dimse
        {
            get
            {
                return dimse;
            }
        }

        public DimseNStatus(Dimse dimse)
        {
            this.dimse = dimse;
        }

        public override string ToString()
        {
            // Passes -1 as the GetInt fallback; this local hides the statusCode field.
            int statusCode = dimse.Command.GetInt(data.Tags.Status, -1);
            return $"*** Dimse-N status *** {dict.Status.ToHexString(statusCode)}";
        }

    }
}
