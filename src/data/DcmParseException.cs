/*
 * An IOException subtype that adds no members and only forwards the three standard base
 * constructors.
 */
using System;

namespace RenbeBex.data {

public class DcmParseException : System.IO.IOException {

  public DcmParseException()
    : base(){
  }

  public DcmParseException(string msg)
    :base(msg){
    }

  public DcmParseException(string msg, System.Exception cause)
    : base(msg, cause){
    }
}

}
