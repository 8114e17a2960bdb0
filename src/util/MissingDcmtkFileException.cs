/*
 * Reports a dcmtk file that cannot be found, naming its path in the message and in FileName.
 */
using System;
using System.IO;

namespace RenbeBex.util
{
    public class MissingDcmtkFileException : FileNotFoundException
    {
        public MissingDcmtkFileException()
        {
        }

        public MissingDcmtkFileException(String fullPath)
            : base(String.Format("Cannot find dcmtk file <{0}>", fullPath), fullPath)
        {
        }

        /// <summary>
        /// Keeps the underlying error as the inner exception.
        /// </summary>
        public MissingDcmtkFileException(String fullPath, Exception cause)
            : base(String.Format("Cannot find dcmtk file <{0}>", fullPath), fullPath, cause)
        {
        }
    }
}
