// Replacement for the maker's QUALAROCommon.Utils: tells which runtime runs the code.
using System;

namespace QUALAROCommon
{
    public class Utils
    {
        public enum Framework { DotNET, mono }

        public static Framework GetFramework()
        {
            return Type.GetType("Mono.Runtime") != null ? Framework.mono : Framework.DotNET;
        }
    }
}
