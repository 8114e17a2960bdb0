/*
 * Sets up the server for worklist queries: a service over the given data source is bound to one
 * SOP class UID and stored as the service the base Start binds to every accepted abstract syntax.
 */
using System;

using RenbeBex.net;
using RenbeBex.server;

namespace RenbeBex.scp
{
	public class WlmServer : DicomServer
	{
		#region non-static members
		private WlmService worklistSCP;
		private string[] Worklist_AS;

		#endregion // end non-static members

		#region static members
		private static ServerFactory srvFact = ServerFactory.Instance;
		private static AssociationFactory assocFact = AssociationFactory.Instance;
		#endregion // end static members
	
		#region constructors

		public WlmServer(IIADataSource queryLocal ): base() 
		{
			if (queryLocal == null) 
			{
				throw new ArgumentNullException("queryLocal");
			}
			// Replaces the registry from the base field initialiser, so it holds only these
			// bindings until Start adds more.
			services = assocFact.NewDcmServiceRegistry();
			worklistSCP = new WlmService(  queryLocal );
			Worklist_AS = new string[] {"1.2.840.10008.5.1.4.31"};
			InitServices();
			this.service = worklistSCP; 
		}
		#endregion //end construtors
		private void InitServices()
		{
			foreach(string sopclass in this.Worklist_AS)
			{
				services.Bind( sopclass, worklistSCP );
			}
			
		}

	} //end class WlmServer
} // end namespace
