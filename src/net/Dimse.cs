using System;
using System.IO;
using RenbeBex.data;
using RenbeBex.dict;

namespace RenbeBex.net {
	/// <summary>
	/// Either a received message, whose data stays an undecoded stream until asked for, or an
	/// outgoing one carrying a dataset or a data source.
	/// </summary>
	public class Dimse: DataSourceI {
	
		private int m_pcid;
		private Command cmd;
		private Dataset ds;
		private System.IO.Stream m_ins;
		private DataSourceI src;
		private String tsUID;

		//constructors
		///<summary>Initialize a Dimse object with a dataset encoded with the specified tranfer syntax</summary>
		public Dimse(int pcid, String tsUID, Command cmd, Stream ins) {
			this.m_pcid = pcid;
			this.cmd = cmd;
			this.ds = null;
			this.src = null;
			this.m_ins = ins;
			this.tsUID = tsUID;
		}
	
		public Dimse(int pcid, Command cmd, Dataset ds, DataSourceI src) {
			if (cmd == null) throw new ArgumentNullException("cmd");
			// A null dataset means no data, but an empty one is refused.
			if (ds != null && ds.IsEmpty()) throw new ArgumentException("ds");

			this.m_pcid = pcid;
			this.cmd = cmd;
			this.ds = ds;
			this.src = src;
			this.m_ins = null;
			this.tsUID = null;
			// 0x0101 tells the peer that no data set follows; 0x0001 tells it that one does.
			this.cmd.PutUS(Tags.CommandDataSetType, (ds == null && src == null) ? 
				0x0101 : 0x0001);
		}
	
		///<summary>additional properties</summary>
		public virtual Command Command{
			get {return cmd;}
		}
	
		public virtual String TransferSyntaxUID {
			get { return tsUID; }
			set { this.tsUID = value;	}
		}
	
		public virtual Dataset Dataset	{
			get {
				if (ds != null)	{
					return ds;
				} else if (m_ins == null) {
					return null;
				} else {
					if(tsUID == null){
						throw new InvalidOperationException("Transfer Sytanx UID not expected to be null");
					}
					// The first read decodes and closes the stream. Later reads return the cached
					// dataset, and DataAsStream then returns null. A failed decode caches nothing.
					Dataset decoded = new Dataset();
					try {
						decoded.ReadDataset(m_ins, DcmDecodeParam.ValueOf(tsUID), 0);
					} finally {
						m_ins.Close();
					}
					this.m_ins = null;
					this.ds = decoded;
					return ds;
				}
			}
		}
	
		public virtual Stream DataAsStream{
			get { return m_ins; }
		}
	
		///<summary>Return the presentation context id associated with this Dimse-message</summary>
		public int pcid() {
			return this.m_pcid;
		}
	
		public virtual void WriteTo(Stream outs, String tsUID) {
			// A data source takes precedence over a dataset when both are given.
			if (src != null) {
				src.WriteTo(outs, tsUID);
			} else {
				if (ds == null) {
					throw new InvalidOperationException("Missing Dataset");
				}
				ds.WriteDataset(outs, DcmDecodeParam.ValueOf(tsUID));
			}
		}
	
		public override String ToString() {
			return "[pc-" + m_pcid + "] " + cmd.ToString();
		}
	}

}//end namespace 
