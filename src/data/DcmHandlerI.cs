/*
 * Declares the callbacks a handler receives as DICOM data is read. Paired Start and End calls
 * bracket a command, a file, file meta information, a dataset, an element, a sequence and an item,
 * while Value and Fragment pass byte ranges.
 */
namespace RenbeBex.data
{
	/// <summary>
	/// Summary description for DcmHandlerI.
	/// </summary>
	public interface DcmHandlerI
	{
	    /// <summary>
	    /// This property is write-only, so decode parameters can be handed in but not read back.
	    /// </summary>
	    DcmDecodeParam DcmDecodeParam { set; }
	    void StartCommand();
        void EndCommand();	   
        void StartDcmFile();
        void EndDcmFile();
        void  StartFileMetaInfo(byte[] preamble);
        void  EndFileMetaInfo();	    
        void  StartDataset();
        void  EndDataset();
        void  StartElement(long tag, int vr, long pos);
        void  EndElement();	    
        void  StartSequence(int length);
        void  EndSequence(int length);
        void  StartItem(int id, long pos, int length);
        void  EndItem(int len);    
        void  Value(byte[] data,int Start,int length);
        void  Fragment(int id, long pos, byte[] data,int Start,int length);
    }
}
