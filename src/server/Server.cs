/*
 * Runs a TCP accept loop that passes each incoming connection to a handler on the thread pool.
 * Start binds an IPv4 listening socket and queues Run with that socket as its argument. Run
 * accepts connections, sets options on each one, and queues the handler's Handle with the accepted
 * socket. Stop sets m_Stop, closes the listener, opens a throwaway connection to the listener's
 * own endpoint, and clears ss so that Start can be called again. The flag and the socket field are
 * written by the caller's thread and read by the Run loop on a pool thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Linq;

namespace RenbeBex.server {
    public class Server {
        /// <summary>
        /// Handle runs on a pool thread and receives the accepted Socket as an object; once it is
        /// queued, the server does not close that socket.
        /// </summary>
        public interface HandlerI {
            void Handle( object s );
            bool IsSockedClosedByHandler ();
        }

        private HandlerI handler;
        /// <summary>
        /// A null value means the server is not running: CheckNotRunning tests this field, and Run
        /// compares its own socket against it.
        /// </summary>
        private System.Net.Sockets.Socket ss;
        private static System.Net.IPEndPoint localEP;

        /// <summary>
        /// Counts consecutive failures to queue a handler and is reset to 0 on each success. It is
        /// static, so every Server instance shares it.
        /// </summary>
        private static int queueUserWorkItemFailed = 0;

        public static IPEndPoint LocalEP {
            get {
                return localEP;
            }
            set {
                localEP = value;
            }
        }

        private bool m_Stop = false;

        /// <summary>
        /// A null handler throws here, so Run never queues a null delegate.
        /// </summary>
        public Server( HandlerI handler ) {
            if ( handler == null ) throw new NullReferenceException();
            this.handler = handler;
        }

        /// <summary>
        /// Throws InvalidOperationException if ss is already set. Linger is disabled so Close
        /// returns at once, ReuseAddress allows rebinding a recently used port, and the backlog
        /// holds up to 50 pending connections.
        /// </summary>
        public virtual void Start( IPEndPoint endPoint ) {
            CheckNotRunning();
            this.m_Stop = false;
            ss = new System.Net.Sockets.Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
            LingerOption opt = new LingerOption( false, 0 );
            ss.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.Linger, opt );
            ss.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1 );

            ss.Bind( endPoint );
            ss.Listen( 50 );
            Logator.Info( string.Format( "Start Server listening at <{0}>", endPoint ) );

            // The socket itself is the state object, so Run can later tell whether it is still the
            // server's current listener.
            ThreadPool.QueueUserWorkItem( new WaitCallback( Run ), ss );
        }

        /// <summary>
        /// Does nothing if Start was never called or Stop already ran.
        /// </summary>
        public virtual void Stop() {
            if( ss == null ) return;
            // The address and port are read before Close, because LocalEndPoint cannot be read
            // from a closed socket.
            System.Net.IPAddress addr = ( ( System.Net.IPEndPoint ) ss.LocalEndPoint ).Address;
            int port = ( ( System.Net.IPEndPoint ) ss.LocalEndPoint ).Port;
            Logator.Info( "Stop Server listening at port " + port );
            // The flag is set before Close so that the Run loop stops once Accept fails.
            this.m_Stop = true;

            try {
                ss.Close();
            } catch ( System.IO.IOException err ) {
                Logator.Error( err.Message, err );
            }
            try {
                // Connecting to the listener's own endpoint wakes an Accept that is still blocked.
                // Since the listener is already closed, an exception is expected here and is only
                // logged at Info.
                new TcpClient( new IPEndPoint( addr, port ) ).Close();
            } catch ( System.Net.Sockets.SocketException err ) {
                Logator.Info( err.Message, err );
            } catch ( System.IO.IOException err ) {
                Logator.Info( err.Message, err );
            }
            // Clearing the field lets Start run again and makes an old Run loop fail its ss
            // comparison.
            this.ss = null;
        }

        public virtual void Run( object tcpListener ) {
            if( tcpListener == null ) return;
            System.Net.Sockets.Socket newSS = null;
            // A loop ends on Stop, or when its listening socket is no longer the server's one (the
            // server was stopped and started again before this loop saw the flag).
            while( !this.m_Stop && tcpListener == this.ss ) {
                try {
                    newSS = null;
                    Logator.Debug( "BEFORE tcpClient = ((Socket)tcpListener).Accept();" );
                    // Blocks until a client connects. After Stop closes the listener, this throws
                    // a SocketException or an ObjectDisposedException.
                    newSS = ( (System.Net.Sockets.Socket) tcpListener ).Accept();

                    Logator.Info( string.Format( "New incoming tcp connection #{0} from <{1}>", newSS.Handle, newSS.RemoteEndPoint ) );

                    Logator.Debug( "BEFORE tcpClient.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);" );
                    newSS.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1 );
                    Logator.Debug( "BEFORE tcpClient.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.SendBuffer, 1024*1024 );" );
                    // The send and receive buffers are each set to 1024 * 1024 = 1048576 bytes.
                    newSS.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.SendBuffer, 1024 * 1024 );
                    Logator.Debug( "BEFORE tcpClient.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 1024*1024 );" );
                    newSS.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 1024 * 1024 );
                    Logator.Debug( "BEFORE tcpClient.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption( false, 0 ));" );
                    newSS.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption( false, 0 ) );
                    Logator.Debug( "BEFORE tcpClient.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.NoDelay, 1 );" );

                    QUALAROCommon.Utils.Framework framework = QUALAROCommon.Utils.GetFramework();
                    // The Debug socket option is set only when running on Mono.
                    if ( framework == QUALAROCommon.Utils.Framework.mono ) {
                        newSS.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.Debug, 1 );
                    }

                    Logator.Debug( "BEFORE ThreadPool.QueueUserWorkItem(new WaitCallback(handler.Handle), tcpClient);" );
                    int workerThreads;
                    int completionThreads;
                    ThreadPool.GetAvailableThreads( out workerThreads, out completionThreads );
                    Logator.Debug( "BEFORE Available worker threads: " + workerThreads + "\n" + "Available completion port threads: " + completionThreads );
                    // If queueing succeeds, the handler owns newSS from this point on.
                    if ( ThreadPool.QueueUserWorkItem( new WaitCallback( handler.Handle ), newSS ) ) {
                        Logator.Debug( "AFTER queueing ok" );
                        queueUserWorkItemFailed = 0;
                    } else {
                        Logator.Error( "AFTER queueing failed!!!!" );
                        if ( newSS != null ) {
                            Logator.Debug( "AFTER closing socket" );
                            newSS.Close();
                        }
                        // Counter trace: failures one through five raise the counter from 0 to 5.
                        // On the sixth consecutive failure it equals 5, so the server stops and
                        // the process exits with -1.
                        if ( queueUserWorkItemFailed == 5 ) {
                            Logator.Error( "Maximum queueing fails reached!!!!  Stopping the server!" );
                            this.Stop();
                            System.Environment.Exit( -1 );
                        } else {
                            Logator.Debug( "Maximum queueing fails not reached!!!!" );
                            queueUserWorkItemFailed++;
                            Logator.Debug( "number of queueing fails: " + queueUserWorkItemFailed );
                        }
                    }
                    ThreadPool.GetAvailableThreads( out workerThreads, out completionThreads );
                    Logator.Debug( "AFTER Available worker threads: " + workerThreads + "\n" + "Available completion port threads: " + completionThreads );
                    Logator.Debug( "AFTER ThreadPool.QueueUserWorkItem(new WaitCallback(handler.Handle), tcpClient);" );
                } catch ( SocketException err ) {
                    // A Close during a blocking Accept produces WSAEINTR, so that code is not
                    // logged as an error.
                    if( err.NativeErrorCode != 10004 /* WSAEINTR */ ) {
                        Logator.Error( err.Message, err );
                    }
                    // Closes a socket that was accepted before a later option call threw, so that
                    // it is not left open.
                    if( newSS != null ) {
                        try {
                            newSS.Close();
                        } catch( Exception inErr ) {
                            Logator.Error( inErr.Message, inErr );
                        }
                    }
                } catch ( ObjectDisposedException ) when ( this.m_Stop || tcpListener != this.ss ) {
                    // Stop closed the listening socket before Accept was reached; the loop ends.
                }
            }
        }
        /// <summary>
        /// Called by Start; a non-null ss means the server is still listening.
        /// </summary>
        private void CheckNotRunning() {
            if( ss != null ) {
                throw new InvalidOperationException( "Server is not expected to be running, but it is" );
            }

        }
    }
}
