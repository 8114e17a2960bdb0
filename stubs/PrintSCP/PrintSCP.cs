// Stand-in for a DICOM printer (a device, and the print SCP classes no served package offers:
// Print Job tracking and events, the retired Print Queue Management class, the Printer class on
// its own). Built on the library's DicomServer and DcmServiceBase, it keeps film sessions, film
// boxes and image boxes in memory, prints nothing, and reports each print job DONE.
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using RenbeBex.data;
using RenbeBex.net;
using RenbeBex.scp;

namespace PrintStandIn
{
    public class PrintSCP : DicomServer
    {
        public const string FilmSession = "1.2.840.10008.5.1.1.1", FilmBox = "1.2.840.10008.5.1.1.2",
            ImageBox = "1.2.840.10008.5.1.1.4", GrayscaleMeta = "1.2.840.10008.5.1.1.9", PrintJob = "1.2.840.10008.5.1.1.14",
            Printer = "1.2.840.10008.5.1.1.16", PresentationLut = "1.2.840.10008.5.1.1.23", PrintQueue = "1.2.840.10008.5.1.1.26";

        /// <summary>
        /// Instances by UID, with their SOP class; deleted ones are removed.
        /// </summary>
        public readonly Dictionary<string, string> Instances = new Dictionary<string, string>();
        public readonly List<string> Log = new List<string>();
        private int next;

        public PrintSCP()
        {
            service = new Service(this);
            foreach (string cuid in new[] { FilmSession, FilmBox, ImageBox, PresentationLut, PrintJob, Printer, PrintQueue })
                services.Bind(cuid, service);
        }

        /// <summary>
        /// Accepts the grayscale meta class, Print Job, Printer, Presentation LUT and Print Queue
        /// Management in implicit VR little endian.
        /// </summary>
        public static XmlDocument Policy()
        {
            XmlDocument policy = new XmlDocument();
            string contexts = "";
            foreach (string cuid in new[] { RenbeBex.data.UIDs.Verification, GrayscaleMeta, PrintJob, Printer, PresentationLut, PrintQueue })
                contexts += "<PresContext AbstractSyntax=\"" + cuid + "\"><TransferSyntax>1.2.840.10008.1.2</TransferSyntax></PresContext>";
            policy.LoadXml("<AcceptorPolicy>" + contexts + "</AcceptorPolicy>");
            return policy;
        }

        private string NewInstance(string cuid, string uid)
        {
            lock (Instances)
            {
                uid = uid ?? "1.2.826.0.1.3680043.2.1143.9." + Interlocked.Increment(ref next);
                Instances[uid] = cuid;
                Log.Add("create " + cuid + " " + uid);
            }
            return uid;
        }

        private void Check(string cuid, string uid)
        {
            lock (Instances)
            {
                string known;
                if (uid == null || !Instances.TryGetValue(uid, out known) || known != cuid)
                    throw new DcmServiceException(0x0112, "No such instance " + uid);
            }
        }

        private static Dataset Reference(string cuid, string uid)
        {
            Dataset item = new Dataset();
            item.PutUI(0x00081150L, cuid);
            item.PutUI(0x00081155L, uid);
            return item;
        }

        private class Service : DcmServiceBase
        {
            private readonly PrintSCP printer;

            public Service(PrintSCP printer) { this.printer = printer; }

            protected override Dataset DoNCreate(ActiveAssociation assoc, Dimse rq, Command rspCmd)
            {
                string cuid = rq.Command.AffectedSOPClassUID;
                Dataset attrs = rq.Dataset ?? new Dataset();
                if (cuid == FilmSession && attrs.GetString(0x20000030L) != null
                    && attrs.GetString(0x20000030L) != "PAPER" && attrs.GetString(0x20000030L) != "CLEAR FILM")
                    throw new DcmServiceException(0x0106, "Medium type not supported");
                string uid = printer.NewInstance(cuid, rq.Command.AffectedSOPInstanceUID);
                rspCmd.PutUI(0x00001000L, uid);
                if (cuid != FilmBox) return null;
                // A film box gets the image boxes its display format asks for ("STANDARD\c,r").
                string[] format = (attrs.GetString(0x20100010L) ?? "STANDARD\\1,1").Split('\\');
                string[] cr = format[format.Length - 1].Split(',');
                SQElement boxes = attrs.PutSQ(0x20100510L);
                for (int i = int.Parse(cr[0]) * int.Parse(cr[cr.Length - 1]); i > 0; i--)
                    boxes.AddItem(Reference(ImageBox, printer.NewInstance(ImageBox, null)));
                return attrs;
            }

            protected override Dataset DoNSet(ActiveAssociation assoc, Dimse rq, Command rspCmd)
            {
                printer.Check(rq.Command.RequestedSOPClassUID, rq.Command.RequestedSOPInstanceUID);
                // N-SET here only checks that the instance exists and logs the value count of one
                // element, and no attribute is stored; a DICOM print SCP applies the modified
                // attributes to the instance.
                lock (printer.Instances) printer.Log.Add("set " + rq.Command.RequestedSOPInstanceUID + " " + rq.Dataset.vm(0x20200110L));
                return null;
            }

            protected override Dataset DoNDelete(ActiveAssociation assoc, Dimse rq, Command rspCmd)
            {
                printer.Check(rq.Command.RequestedSOPClassUID, rq.Command.RequestedSOPInstanceUID);
                lock (printer.Instances)
                {
                    // Only the named instance is removed, and the boxes under it stay listed; in
                    // DICOM print management, deleting a film session or film box also deletes the
                    // boxes under it.
                    printer.Instances.Remove(rq.Command.RequestedSOPInstanceUID);
                    printer.Log.Add("delete " + rq.Command.RequestedSOPInstanceUID);
                }
                return null;
            }

            protected override Dataset DoNAction(ActiveAssociation assoc, Dimse rq, Command rspCmd)
            {
                string cuid = rq.Command.RequestedSOPClassUID;
                if (cuid == PrintQueue)
                {
                    lock (printer.Instances) printer.Log.Add("queue " + rq.Command.GetInt(0x00001008L, -1) + " " + rq.Dataset.GetString(0x20000020L));
                    return rq.Dataset;
                }
                printer.Check(cuid, rq.Command.RequestedSOPInstanceUID);
                string job = printer.NewInstance(PrintJob, null);
                Dataset rsp = new Dataset();
                rsp.PutSQ(0x21000500L).AddItem(Reference(PrintJob, job));
                return rsp;
            }

            /// <summary>
            /// After a print, the job's DONE event goes to the requester on its association.
            /// </summary>
            protected override void DoAfterRsp(ActiveAssociation assoc, Dimse rsp)
            {
                Dataset job = rsp.Dataset == null ? null : rsp.Dataset.GetItem(0x21000500L);
                if (job == null) return;
                PresContext pc = null;
                foreach (PresContext p in assoc.Association.AAssociateRQ.ListPresContext())
                    if (p.AbstractSyntaxUID == PrintJob && assoc.Association.GetAcceptedTransferSyntaxUID(p.pcid()) != null) pc = p;
                if (pc == null) return;
                ThreadPool.QueueUserWorkItem(state =>
                {
                    // The job takes a moment to print.
                    Thread.Sleep(300);
                    lock (printer.Instances) printer.Log.Add("event " + job.GetString(0x00081155L));
                    Dataset report = JobStatus("DONE");
                    Command cmd = new Command().InitNEventReportRQ(assoc.Association.NextMsgID(), PrintJob, job.GetString(0x00081155L), 3);
                    try
                    {
                        assoc.Invoke(AssociationFactory.Instance.NewDimse(pc.pcid(), cmd, report)).Get();
                    }
                    catch (System.IO.IOException)
                    {
                        // The requester released its association before the job was done.
                    }
                });
            }

            private static Dataset JobStatus(string status)
            {
                Dataset ds = new Dataset();
                ds.PutCS(0x21000020L, status);
                ds.PutCS(0x21000030L, "NORMAL");
                ds.PutSH(0x21100030L, "STANDIN");
                return ds;
            }

            protected override Dataset DoNGet(ActiveAssociation assoc, Dimse rq, Command rspCmd)
            {
                string cuid = rq.Command.RequestedSOPClassUID;
                if (cuid == PrintJob)
                {
                    printer.Check(cuid, rq.Command.RequestedSOPInstanceUID);
                    return JobStatus("DONE");
                }
                Dataset ds = new Dataset();
                if (cuid == Printer)
                {
                    ds.PutCS(0x21100010L, "NORMAL");
                    ds.PutCS(0x21100020L, "NORMAL");
                    ds.PutLO(0x21100030L, "STANDIN");
                    return ds;
                }
                if (cuid == PrintQueue)
                {
                    ds.PutCS(0x21200010L, "EMPTY");
                    ds.PutLO(0x21100030L, "STANDIN");
                    return ds;
                }
                throw new DcmServiceException(0x0112);
            }
        }
    }
}
