namespace  RenbeBex.net
{
    /// <summary>
    /// Summary description for IDicomServiceStatus.
    /// </summary>
    public interface IDicomServiceStatus
    {
        /// <summary>
        /// Redeclares ToString so implementers describe the status as readable text.
        /// </summary>
        string ToString();
    }
}
