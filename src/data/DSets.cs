namespace RenbeBex.data
{
    using data;

    /// <summary>
    /// A structure containing the result of comparison of datasets
    /// </summary>
    public class DSets
    {
        /* Dicom dataset containing elements present in A, but not in B */
        public Dataset AminusB = null;

        /* Dicom dataset containing elements present in B, but not in A.*/
        public Dataset BminusA = null;

        /* Dicom dataset containing elements differinng in A and B */
        public Dataset AdiffersB = null;

        /* The same but "B" elements */
        public Dataset BdiffersA = null;
    }
}
