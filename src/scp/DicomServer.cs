/*
 * Runs a DICOM listener that binds every presentation context of an XML acceptor policy to one
 * service, and caps concurrent connections with a locked counter. Start builds the policy,
 * registers its abstract syntaxes, then creates a handler that is given this object and a server
 * around that handler. Stop tears the server down so Start may run again. AddConnection reserves a
 * slot and ReleaseConnection returns it, so each accepted connection needs one release, and both
 * share the counters set by Start.
 */
using System;
using System.Xml;
using System.Net.Sockets;
using System.Net;

using RenbeBex.data;
using RenbeBex.net;
using RenbeBex.server;
using RenbeBex.util;


namespace RenbeBex.scp
{
	public class DicomServer : IServer
	{
		#region static members
		private static ServerFactory srvFact = ServerFactory.Instance;
		private static AssociationFactory assocFact = AssociationFactory.Instance;
		#endregion // end static members
		private RenbeBex.server.DcmHandlerI handler;
		private RenbeBex.server.Server server;
		private long availableConnections;
		private long maxConnections;
		private long rejectedConnections;
		#region non-static real members
		/// <summary>
		/// Set by subclasses before Start; Start binds it to every abstract syntax in the policy.
		/// </summary>
		protected DcmServiceI service;
		protected DcmServiceRegistry services = assocFact.NewDcmServiceRegistry();
		#endregion // end non-static members
		public DicomServer()
		{
		}
		public void Start(IPEndPoint endPoint, long maxConnections, XmlDocument xmlAcceptorPolicy)
		{
			if(endPoint == null)
				throw new ArgumentNullException("endPoint");

			if(xmlAcceptorPolicy == null)
				throw new ArgumentNullException("xmlAcceptorPolicy");

			// A non-null server marks a running instance; Stop clears it.
			if ( server != null )
			{
				throw new InvalidOperationException("Service started already");
			}

			// Available slots start at the maximum and fall by one per accepted connection.
			this.availableConnections = maxConnections;
			this.maxConnections = maxConnections;
			this.rejectedConnections = 0;

			AcceptorPolicy policy = new AcceptorPolicy(xmlAcceptorPolicy);
			foreach( RenbeBex.net.PresContext p in policy.ListPresContext() )
			{
				services.Bind(p.AbstractSyntaxUID, service);
			}
			handler = srvFact.newDcmHandler(policy, services, this);
			server = srvFact.newServer(handler);
			server.Start(endPoint);
		}

		public virtual void Stop()
		{
			if ( server != null ) {
				server.Stop();
				server = null;
			}
		}

		public bool AddConnection() 
		{
			bool accepted;
			lock(this) 
			{
				// With a maximum of 2, two calls leave 0 available, and a third is refused and
				// raises the rejected count to 1.
				if (availableConnections > 0) 
				{
					--availableConnections;
					accepted = true;
				} 
				else 
				{
					Logator.Info("The number of connections has exceed the maximum");
					accepted = false;
					++rejectedConnections;
				}
			} //end lock
			Logator.Info(String.Format("\tActive connections: <{0}>\r\n\t\t\t\t\tMaximum possible connections: <{1}>\r\n\t\t\t\t\tRejected incoming tcp connections: <{2}>",
				maxConnections - availableConnections, maxConnections, rejectedConnections));
			return accepted;
		} //end AddConnection

		public void ReleaseConnection() 
		{
			lock(this) { ++availableConnections;}
			Logator.Info(String.Format("\tRelease connection. Active connections: <{0}>\r\n\t\t\t\t\tMaximum possible connections: <{1}>",
				maxConnections - availableConnections, maxConnections));
		}	
	} //end DicomServer
}//end namespace RenbeBex.scp
