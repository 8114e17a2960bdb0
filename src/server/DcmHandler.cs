/*
 * Serves one accepted socket per Handle call. It reserves a slot with the IServer and builds an
 * Association that carries a copy of the listeners. The policy decides whether to accept, and if
 * it does, the requests run through an ActiveAssociation over the service registry. Finally the
 * connection is closed and the slot released.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using RenbeBex.net;
using RenbeBex.PerformanceMonitor;
using RenbeBex.scp;

namespace RenbeBex.server
{
	/// <summary>
	/// Runs one association on each socket the server accepts, while the IServer has room for
	/// it: negotiation by the policy, then the requests go to the registry's services.
	/// </summary>
	public class DcmHandler : DcmHandlerI
	{
		private readonly AcceptorPolicy policy;
		private readonly DcmServiceRegistry services;
		private readonly IServer server;
		private readonly List<AssociationListenerI> listeners = new List<AssociationListenerI>();

		public DcmHandler(AcceptorPolicy policy, DcmServiceRegistry services, IServer server)
		{
			this.policy = policy;
			this.services = services;
			this.server = server;
		}

		public void AddAssociationListener(AssociationListenerI l)
		{
			lock (listeners) listeners.Add(l);
		}

		public void RemoveAssociationListener(AssociationListenerI l)
		{
			lock (listeners) listeners.Remove(l);
		}

		public bool IsSockedClosedByHandler()
		{
			return true;
		}

		public void Handle(object s)
		{
			Socket socket = (Socket)s;
			// With no free slot the socket is closed and nothing is released, since nothing was
			// reserved.
			if (!server.AddConnection())
			{
				socket.Close();
				return;
			}
			DcmMonitor.Event(DcmMonitor.Counter.INCOMING_CONNECTIONS_STARTED);
			Association assoc = null;
			try
			{
				lock (listeners) assoc = new Association(socket, false, listeners.ToArray());
				if (assoc.Accept(policy))
					new ActiveAssociation(assoc, services).Run();
			}
			catch (Exception e)
			{
				Logator.Error("Association failed", e);
			}
			finally
			{
				// assoc is still null when the Association constructor threw, so the bare socket
				// is closed instead.
				if (assoc != null) assoc.Close();
				else socket.Close();
				server.ReleaseConnection();
				if (LibrarySettings.ForceGarbageCollection) GC.Collect();
			}
		}
	}
}
