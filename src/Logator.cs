/*
 * Routes all program logging through one static Log instance, which InitializeQualaroLog creates
 * and then uses to record the OS and runtime versions. Each level method checks that instance,
 * then hands one line to Log.AddLine with a LogKind and a procedure name. The overloads that take
 * an exception write one entry for the outer exception and then walk its InnerException chain,
 * adding one entry per inner exception. SocketException entries also carry the runtime type name
 * and the socket error code. The Is...Enabled properties are constants and do not consult the Log.
 */
using System;
using QUALAROCommon;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace RenbeBex
{
    /// <summary>
    /// Static logging facade over a single Log instance. Every logging method throws
    /// InvalidOperationException until InitializeQualaroLog has run, so call it once at startup
    /// before any other member.
    /// </summary>
    public sealed class Logator
    {
        /// <summary>
        /// Shared by every method and null until InitializeQualaroLog runs. A second call to
        /// InitializeQualaroLog replaces it, and later lines go to the new instance.
        /// </summary>
        private static Log qualaroLog;

        #region Constructors
        /// <summary>
        /// Private and empty so the class cannot be instantiated; all members are static.
        /// </summary>
        private Logator()
        {

        }
        #endregion end Constructors

        /// <summary>
        /// The four arguments go unchanged to the Log constructor, which defines what they mean.
        /// Logator does no level filtering of its own, so whatever debugMode controls is decided
        /// inside Log.
        /// </summary>
        public static void InitializeQualaroLog(string mainLogFolder, string logFolder, string filename, bool debugMode)
        {
            qualaroLog = new Log(mainLogFolder, logFolder, filename, debugMode);
            // This must come after the assignment above, because Info throws while qualaroLog is
            // still null.
            Logator.Info(string.Format("OSVersion: <{0}>", System.Environment.OSVersion));
            // Environment.Version reports the common language runtime version; together with the
            // line above, these are the two lines each initialization writes through Logator.
            Logator.Info(string.Format("Framework: <{0}>", System.Environment.Version));
        }

        private static string GetCallingProcedureName()
        {
            return "";

        }

        /// <summary>
        /// The single-line methods share one shape: check initialization, then make one AddLine
        /// call. Nothing here checks message for null; what AddLine does with null is up to Log.
        /// </summary>
        public static void Debug(string message)
        {
            if (qualaroLog == null)
                throw new InvalidOperationException("Call Logator.InitializeQualaroLog() before you log");
            qualaroLog.AddLine(Log.LogKind.Debug, message, GetCallingProcedureName());
        }

        public static void Info(string message)
        {
            if (qualaroLog == null)
                throw new InvalidOperationException("Call Logator.InitializeQualaroLog() before you log");
            qualaroLog.AddLine(Log.LogKind.Info, message, Logator.GetCallingProcedureName());
        }

        public static void Warning(string message)
        {
            if (qualaroLog == null)
                throw new InvalidOperationException("Call Logator.InitializeQualaroLog() before you log");
            qualaroLog.AddLine(Log.LogKind.Warn, message, GetCallingProcedureName());

        }

        public static void Error(string message)
        {
            if (qualaroLog == null)
                throw new InvalidOperationException("Call Logator.InitializeQualaroLog() before you log");
            qualaroLog.AddLine(Log.LogKind.Error, message, GetCallingProcedureName());
        }

        /// <summary>
        /// Uses LogKind.Error, so a Fatal line carries the same kind as an Error line.
        /// </summary>
        public static void Fatal(string message)
        {
            if (qualaroLog == null)
                throw new InvalidOperationException("Call Logator.InitializeQualaroLog() before you log");
            qualaroLog.AddLine(Log.LogKind.Error, message, GetCallingProcedureName());
        }

        /// <summary>
        /// Writes the outer exception as one entry: message, exception.Message and StackTrace
        /// joined with Console.Out.NewLine. For example, an exception wrapping a SocketException
        /// produces two entries: the outer one, then an INNER EXCEPTION entry with the socket type
        /// name and error code.
        /// </summary>
        public static void Info(string message, Exception exception)
        {
            if (qualaroLog == null)
                throw new InvalidOperationException("Call Logator.InitializeQualaroLog() before you log");

            // The initialization check runs first, so with no Log a null exception still yields
            // InvalidOperationException rather than ArgumentNullException.
            if (exception == null) throw new ArgumentNullException("exception");
            // Console.Out.NewLine is the newline string of the console writer, used here as the
            // separator even though the text goes to Log rather than to the console.
            qualaroLog.AddLine(Log.LogKind.Info, message + Console.Out.NewLine + exception.Message + Console.Out.NewLine + exception.StackTrace, GetCallingProcedureName());

            // Follows the chain until an exception has no InnerException, writing one entry per
            // level, outermost first after the entry above. Reassigning the parameter changes only
            // this local copy of the reference; the caller's exception is untouched.
            while (exception.InnerException != null)
            {
                exception = exception.InnerException;
                // Only exceptions whose runtime type is SocketException or derives from it take
                // this branch; every other inner type gets the shorter entry below.
                if (exception is SocketException)
                {
                    SocketException socketException = exception as SocketException;
                    qualaroLog.AddLine(Log.LogKind.Info, "INNER EXCEPTION:" + Console.Out.NewLine + " Exception type: " + socketException.GetType().ToString() + Console.Out.NewLine + " Exception error code: " + socketException.ErrorCode + exception.Message + Console.Out.NewLine + exception.StackTrace, GetCallingProcedureName());
                }
                else
                    qualaroLog.AddLine(Log.LogKind.Info, "INNER EXCEPTION:" + exception.Message + Console.Out.NewLine + exception.StackTrace, GetCallingProcedureName());
            }
        }

        /// <summary>
        /// The same as Info(string, Exception), but every line is written at Debug level.
        /// </summary>
        public static void Debug(string message, Exception exception)
        {
            if (qualaroLog == null)
                throw new InvalidOperationException("Call Logator.InitializeQualaroLog() before you log");

            if (exception == null) throw new ArgumentNullException("exception");
            qualaroLog.AddLine(Log.LogKind.Debug, message + Console.Out.NewLine + exception.Message + Console.Out.NewLine + exception.StackTrace, GetCallingProcedureName());

            while (exception.InnerException != null)
            {
                exception = exception.InnerException;
                // Unlike the Warning, Error and Fatal overloads, socket inner entries here stay at
                // Debug.
                if (exception is SocketException)
                {
                    SocketException socketException = exception as SocketException;
                    qualaroLog.AddLine(Log.LogKind.Debug, "INNER EXCEPTION:" + Console.Out.NewLine + " Exception type: " + socketException.GetType().ToString() + Console.Out.NewLine + " Exception error code: " + socketException.ErrorCode + exception.Message + Console.Out.NewLine + exception.StackTrace, GetCallingProcedureName());
                }
                else
                    qualaroLog.AddLine(Log.LogKind.Debug, "INNER EXCEPTION:" + exception.Message + Console.Out.NewLine + exception.StackTrace, GetCallingProcedureName());
            }
        }

        /// <summary>
        /// The outer exception and non-socket inner exceptions are written at Warn. SocketException
        /// inner entries are written at Info, as in the Info and Error overloads.
        /// </summary>
        public static void Warning(string message, Exception exception)
        {
            if (qualaroLog == null)
                throw new InvalidOperationException("Call Logator.InitializeQualaroLog() before you log");

            if (exception == null) throw new ArgumentNullException("exception");
            qualaroLog.AddLine(Log.LogKind.Warn, message + Console.Out.NewLine + exception.Message + Console.Out.NewLine + exception.StackTrace, GetCallingProcedureName());

            while (exception.InnerException != null)
            {
                exception = exception.InnerException;
                if (exception is SocketException)
                {
                    SocketException socketException = exception as SocketException;
                    qualaroLog.AddLine(Log.LogKind.Info, "INNER EXCEPTION:" + Console.Out.NewLine + " Exception type: " + socketException.GetType().ToString() + Console.Out.NewLine + " Exception error code: " + socketException.ErrorCode + exception.Message + Console.Out.NewLine + exception.StackTrace, GetCallingProcedureName());
                }
                else
                    qualaroLog.AddLine(Log.LogKind.Warn, "INNER EXCEPTION:" + exception.Message + Console.Out.NewLine + exception.StackTrace, GetCallingProcedureName());
            }
        }

        /// <summary>
        /// Outer and non-socket inner entries are written at Error; SocketException inner entries
        /// drop to Info.
        /// </summary>
        public static void Error(string message, Exception exception)
        {
            if (qualaroLog == null)
                throw new InvalidOperationException("Call Logator.InitializeQualaroLog() before you log");

            if (exception == null) throw new ArgumentNullException("exception");
            qualaroLog.AddLine(Log.LogKind.Error, message + Console.Out.NewLine + exception.Message + Console.Out.NewLine + exception.StackTrace, GetCallingProcedureName());

            while (exception.InnerException != null)
            {
                exception = exception.InnerException;
                if (exception is SocketException)
                {
                    SocketException socketException = exception as SocketException;
                    qualaroLog.AddLine(Log.LogKind.Info, "INNER EXCEPTION:" + Console.Out.NewLine + " Exception type: " + socketException.GetType().ToString() + Console.Out.NewLine + " Exception error code: " + socketException.ErrorCode + exception.Message + Console.Out.NewLine + exception.StackTrace, GetCallingProcedureName());
                }
                else
                    qualaroLog.AddLine(Log.LogKind.Error, "INNER EXCEPTION:" + exception.Message + Console.Out.NewLine + exception.StackTrace, GetCallingProcedureName());
            }
        }

        /// <summary>
        /// Same output as Error(string, Exception): outer and non-socket inner entries at
        /// LogKind.Error, SocketException inner entries at Info.
        /// </summary>
        public static void Fatal(string message, Exception exception)
        {
            if (qualaroLog == null)
                throw new InvalidOperationException("Call Logator.InitializeQualaroLog() before you log");

            if (exception == null) throw new ArgumentNullException("exception");
            qualaroLog.AddLine(Log.LogKind.Error, message + Console.Out.NewLine + exception.Message + Console.Out.NewLine + exception.StackTrace, GetCallingProcedureName());

            while (exception.InnerException != null)
            {
                exception = exception.InnerException;
                if (exception is SocketException)
                {
                    SocketException socketException = exception as SocketException;
                    qualaroLog.AddLine(Log.LogKind.Info, "INNER EXCEPTION:" + Console.Out.NewLine + " Exception type: " + socketException.GetType().ToString() + Console.Out.NewLine + " Exception error code: " + socketException.ErrorCode + exception.Message + Console.Out.NewLine + exception.StackTrace, GetCallingProcedureName());
                }
                else
                    qualaroLog.AddLine(Log.LogKind.Error, "INNER EXCEPTION:" + exception.Message + Console.Out.NewLine + exception.StackTrace, GetCallingProcedureName());
            }
        }

        /// <summary>
        /// Each level property returns the constant true whether or not InitializeQualaroLog has
        /// run, so checking one before logging does not guard against the InvalidOperationException
        /// thrown by the log methods.
        /// </summary>
        public static Boolean IsDebugEnabled
        {
            get
            {
                return true; // file logging

            }
        }

        public static Boolean IsInfoEnabled
        {
            get
            {
                return true; // file logging

            }
        }

        public static Boolean IsWarnEnabled
        {
            get
            {
                return true; // file logging

            }
        }

        public static Boolean IsErrorEnabled
        {
            get
            {
                return true; // file logging

            }
        }

        public static Boolean IsFatalEnabled
        {
            get
            {
                return true; // file logging

            }
        }

    }
}
