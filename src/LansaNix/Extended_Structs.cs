using System;


namespace LansaNix
{
	// ======================================= DICOM CONECTION STRUCT		
	
	public struct DICOMConnection
	{
        /// <summary>
        /// A default instance of this struct leaves both titles and both endpoints null.
        /// </summary>
        public string localAET;
        public string remoteAET;
        public System.Net.IPEndPoint remoteEP;
        public System.Net.IPEndPoint localEP;
	}
    
	//============================================== NEW SIZE STRUCT  

	public struct LI_NEW_SIZE  
	{
		public float Proportion;		// Size proportion
		public long Columns;			// Size in x 
		public long Rows;				// Size in y 
	}
    
    
	//============================================== WINDOW / LEVEL STRUCT  

	public struct  LI_WINDOW_LEVEL
	{
		public LI_PREDEFINED_WL SortOfWL;		// Type of WL
		/// <summary>
		/// Center can be negative, as with the lung preset of -600.
		/// </summary>
		public long Center;						// Window center 
		public long Width;						// Window width  
	}                
    
    
}
