namespace  RenbeBex.net
{
    /// <summary>
    /// Interface for the Extended Negotiation of A-ASSOCIATE (Support at SOP Class level)
    /// </summary>
    public interface ExtNegotiatorI 
    {        
        /// <summary>
        /// Takes the offered extended-negotiation bytes and returns the bytes to answer with.
        /// </summary>
        byte[] Negotiate(byte[] offered); 
    }
}
