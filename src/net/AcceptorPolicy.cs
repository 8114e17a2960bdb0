using System;
using System.Collections.Generic;
using System.Xml;

namespace RenbeBex.net
{
	/// <summary>
	/// What a server accepts, read from XML:
	/// &lt;AcceptorPolicy&gt;&lt;PresContext AbstractSyntax="uid"&gt;&lt;TransferSyntax&gt;uid&lt;/TransferSyntax&gt;...
	/// &lt;/PresContext&gt;...&lt;/AcceptorPolicy&gt;. A proposed context is accepted with its first
	/// transfer syntax that the policy lists for its abstract syntax.
	/// </summary>
	public class AcceptorPolicy
	{
		private readonly List<PresContext> presContexts = new List<PresContext>();

		public AcceptorPolicy(XmlDocument policy)
		{
			if (policy == null) throw new ArgumentNullException("policy");
			foreach (XmlElement pc in policy.SelectNodes("/AcceptorPolicy/PresContext"))
			{
				List<string> ts = new List<string>();
				foreach (XmlNode t in pc.SelectNodes("TransferSyntax")) ts.Add(t.InnerText.Trim());
				presContexts.Add(new PresContext(0x20, 0, 0, pc.GetAttribute("AbstractSyntax").Trim(), ts.ToArray()));
			}
		}

		public IList<PresContext> ListPresContext()
		{
			return presContexts;
		}

		/// <summary>
		/// The answer to a request: every proposed context accepted or refused (abstract syntax or
		/// transfer syntaxes not supported).
		/// </summary>
		internal AAssociateAC Negotiate(AAssociateRQ rq)
		{
			AAssociateAC ac = new AAssociateAC();
			ac.CalledAET = rq.CalledAET;
			ac.CallingAET = rq.CallingAET;
			foreach (PresContext proposed in rq.ListPresContext())
			{
				PresContext supported = presContexts.Find(p => p.AbstractSyntaxUID == proposed.AbstractSyntaxUID);
				string ts = supported == null ? null : Array.Find(proposed.TransferSyntaxUIDs, t => Array.IndexOf(supported.TransferSyntaxUIDs, t) >= 0);
				int result = supported == null ? PresContext.ABSTRACT_SYNTAX_NOT_SUPPORTED
					: ts == null ? PresContext.TRANSFER_SYNTAXES_NOT_SUPPORTED : PresContext.ACCEPTANCE;
				ac.AddPresContext(new PresContext(0x21, proposed.pcid(), result, null, new string[] { ts ?? proposed.TransferSyntaxUID }));
			}
			return ac;
		}
	}
}
