/*
 * An IOException subtype with no added state; each constructor passes message and cause straight
 * to the base.
 */
using System;

namespace RenbeBex.scu
{
  public class FileDataSourceException : System.IO.IOException
  {
    public FileDataSourceException()
      : base()
    {
    }

    public FileDataSourceException(string msg)
      : base(msg)
    {
    }

    public FileDataSourceException(string msg, System.Exception cause)
      : base(msg, cause)
    {
    }
  }
}
