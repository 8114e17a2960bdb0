namespace RenbeBex.scu
{
    using System;
    using RenbeBex.data;

    /// <summary>
    /// Wrapper class for pieces of info related to file storage at a remote host.
    /// </summary>
    public class FileToStore
    {
        /// <summary>
        /// Location of the file to store
        /// </summary>
        private String fileName = "";

        /// <summary>
        /// Attributes to add to the orignal files attributes upon storage
        /// </summary>
        private RenbeBex.data.Dataset newAttributes;

        /// <summary>
        /// Neither argument is checked, and newAttributes may be null.
        /// </summary>
        public FileToStore(String fileName, RenbeBex.data.Dataset newAttributes)
		{
			this.fileName = fileName;
            this.newAttributes = newAttributes;
		}

		/// <summary>
		/// Only the attributes can be replaced after construction; the file name is fixed.
		/// </summary>
		public string FileName
		{
			get{return fileName;}
		}

        public RenbeBex.data.Dataset NewAttributes
		{
			get{return newAttributes;}
			set{newAttributes = value;}
		}
    }

}
