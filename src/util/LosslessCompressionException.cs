/*
 * IOException subtype for lossless compression errors, offering message-only and
 * message-plus-cause constructors besides the empty one.
 */
using System;
using System.IO;

namespace RenbeBex.util
{
    public class LosslessCompressionException : IOException
    {
        
        public LosslessCompressionException() : base() { }

        
        public LosslessCompressionException(System.String msg) : base(msg) { }

       
        public LosslessCompressionException(System.String msg,System.Exception cause) : base(msg, cause) { }
    }

}
