/*
 * Declares a server lifecycle: Start on an endpoint with a connection limit and XML acceptor
 * policy, then Stop.
 */
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Serialization;

namespace RenbeBex.scp
{
	/// <summary>
	/// Summary description for IServer.
	/// </summary>
	public interface IServer
	{
            void Start (IPEndPoint endPoint, long maxConnections, XmlDocument xmlDocumentAcceptorPolicy);
            void Stop ();
            bool AddConnection ();
            void ReleaseConnection ();
	}
}
