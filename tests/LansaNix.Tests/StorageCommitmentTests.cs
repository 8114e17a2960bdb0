/*
 * Tests storage commitment over loopback. A CommitServer passes each N-ACTION to Source, and a
 * Receiver listens on a second port for reports sent on a new association. Source.Commit echoes
 * the transaction UID, lists every referenced instance as committed and names the Receiver as the
 * report's destination, so tests can check whether a report came back on the requester's own
 * association or on a new one. Open builds a raw requester association for tests that send wrong
 * requests or leave early, and Committer is a third server that controls when its report is sent.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LansaNix;
using RenbeBex;
using RenbeBex.data;
using RenbeBex.net;
using RenbeBex.scp;
using RenbeBex.scu;
using Xunit;

namespace LansaNix.Tests
{
    public class StorageCommitmentTests : IDisposable
    {
        /// <summary>
        /// One port is for the commitment server and one for the Receiver; the constructor passes
        /// the second to Source.
        /// </summary>
        private readonly int port = Dcm.FreePort(), receiverPort = Dcm.FreePort();
        private readonly Source source = new Source();
        private readonly CommitServer server;
        private readonly Receiver receiver = new Receiver();

        /// <summary>
        /// Commits every referenced instance and names the receiver for a report on a new association.
        /// </summary>
        public class Source : IIADataSource
        {
            public Dataset Request;
            public string CallingAET;
            public int ReceiverPort;
            /// <summary>
            /// Status is returned as the commit result, and Fail makes Commit throw instead.
            /// </summary>
            public int Status;
            public bool Fail;

            public int Commit(string callingAET, Dataset request, out DICOMConnection connection, out Dataset result)
            {
                if (Fail) throw new InvalidOperationException("The archive is down");
                CallingAET = callingAET;
                Request = request;
                result = new Dataset();
                result.PutUI(Tags.TransactionUID, request.GetString(Tags.TransactionUID));
                SQElement committed = result.PutSQ(0x00081199L);
                // Items are copied in request order, so item 1 of the result is the second
                // reference.
                for (int i = 0; i < request.vm(Tags.ReferencedSOPSequence); i++)
                    committed.AddItem(request.GetItem(Tags.ReferencedSOPSequence, i));
                // The report connection uses local AET SERVER and targets the Receiver's loopback
                // port, with remote AET RECEIVER.
                connection = new DICOMConnection { localAET = "SERVER", remoteAET = "RECEIVER", remoteEP = new IPEndPoint(IPAddress.Loopback, ReceiverPort) };
                return Status;
            }

            public IDicomServiceMonitor Find(string a, string b, string c, string d, Dataset e) => throw new NotSupportedException();
            public IDicomServiceMonitor Move(string a, string b, string c, string d, string e, Dataset f) => throw new NotSupportedException();
        }

        private class CommitServer : DicomServer
        {
            public CommitServer(IIADataSource source) { service = new StorageCommitmentService(source); }
        }

        /// <summary>
        /// Takes storage commitment reports sent on a new association.
        /// </summary>
        private class Receiver : DicomServer
        {
            /// <summary>
            /// Set once a report arrives; tests wait on it with a timeout.
            /// </summary>
            public readonly ManualResetEvent Got = new ManualResetEvent(false);
            public Dimse Report;
            public string CallingAET;

            private class Service : DcmServiceBase
            {
                private readonly Receiver owner;
                public Service(Receiver owner) { this.owner = owner; }
                /// <summary>
                /// Keeps the request and the caller's AET, then signals Got, so a waiting test can
                /// read both.
                /// </summary>
                protected override Dataset DoNEventReport(ActiveAssociation assoc, Dimse rq, Command rspCmd)
                {
                    owner.Report = rq;
                    owner.CallingAET = assoc.Association.CallingAET;
                    owner.Got.Set();
                    return null;
                }
            }

            public Receiver() { service = new Service(this); }

            /// <summary>
            /// Exposes the service so a requester can bind it to its own association and take
            /// reports there, as the failure test does.
            /// </summary>
            public DcmServiceI Recorder => service;
        }

        /// <summary>
        /// Answers each N-ACTION with success; sends its report before the response when Early is
        /// set, else never.
        /// </summary>
        private class Committer : DicomServer
        {
            public bool Early;

            private class Service : DcmServiceBase
            {
                private readonly Committer owner;
                public Service(Committer owner) { this.owner = owner; }
                protected override Dataset DoNAction(ActiveAssociation assoc, Dimse rq, Command rspCmd)
                {
                    // With Early set, an N-EVENT-REPORT with event type 1 and the request's
                    // dataset is sent on the same association before DoNAction returns, so it
                    // comes before the N-ACTION response.
                    if (owner.Early)
                        assoc.Invoke(AssociationFactory.Instance.NewDimse(rq.pcid(), new Command().InitNEventReportRQ(assoc.Association.NextMsgID(),
                            UIDs.StorageCommitmentPushModel, UIDs.StorageCommitmentPushModel_InstanceUID, 1), rq.Dataset));
                    return null;
                }
            }

            public Committer() { service = new Service(this); }
        }

        public StorageCommitmentTests()
        {
            source.ReceiverPort = receiverPort;
            server = new CommitServer(source);
            // Both servers run for every test with 4 connections each and are stopped in Dispose.
            server.Start(new IPEndPoint(IPAddress.Loopback, port), 4, Dcm.Policy());
            receiver.Start(new IPEndPoint(IPAddress.Loopback, receiverPort), 4, Dcm.Policy());
        }

        public void Dispose()
        {
            server.Stop();
            receiver.Stop();
        }

        private static Dataset Request(bool transaction = true, bool references = true)
        {
            Dataset rq = new Dataset();
            if (transaction) rq.PutUI(Tags.TransactionUID, "1.2.7.1");
            if (references)
            {
                SQElement refs = rq.PutSQ(Tags.ReferencedSOPSequence);
                foreach (string uid in new[] { "1.2.7.1.1", "1.2.7.1.2" })
                {
                    Dataset item = new Dataset();
                    item.PutUI(0x00081150L, UIDs.SecondaryCaptureImageStorage);
                    item.PutUI(0x00081155L, uid);
                    refs.AddItem(item);
                }
            }
            return rq;
        }

        /// <summary>
        /// A requester's association proposing the push model; returns its context ID.
        /// </summary>
        private int Open(out ActiveAssociation active, out Association assoc, out Socket socket, DcmServiceRegistry services = null)
        {
            // Proposes one presentation context, the push model with implicit VR little endian
            // only, and the returned context ID is needed to send on it. When services is given,
            // it answers requests that the server sends back on this association.
            AAssociateRQ rq = AssociationFactory.Instance.NewAAssociateRQ();
            rq.CallingAET = "CLIENT";
            rq.CalledAET = "SERVER";
            int pcid = rq.NextPCID();
            rq.AddPresContext(AssociationFactory.Instance.NewPresContext(pcid, UIDs.StorageCommitmentPushModel, new[] { UIDs.ImplicitVRLittleEndian }));
            SCU.Open(Dcm.Connection(port), rq, out active, out assoc, out socket, services);
            return pcid;
        }

        [Fact]
        public void ClientGetsTheReportOnTheSameAssociation()
        {
            // The client waits on its own association and returns the report itself as the status.
            IDicomServiceStatus status = new StorageCommitmentClient().StorageCommitment(Dcm.Connection(port), Request());
            Dimse report = ((DimseNStatus)status).Dimse;
            Assert.Equal(Command.N_EVENT_REPORT_RQ, report.Command.CommandField);
            Assert.Equal(1, report.Command.GetInt(Tags.EventTypeID, -1));
            Assert.Equal("1.2.7.1", report.Dataset.GetString(Tags.TransactionUID));
            Assert.Equal("1.2.7.1.2", report.Dataset.GetItem(0x00081199L, 1).GetString(0x00081155L));
            Assert.Equal("CLIENT", source.CallingAET);
            Assert.Equal(2, source.Request.vm(Tags.ReferencedSOPSequence));
            // No report reaches the Receiver within 500 ms, because the report went on the first
            // association.
            Assert.False(receiver.Got.WaitOne(500));
        }

        [Fact]
        public void ReportGoesOnANewAssociationWhenTheRequesterLeft()
        {
            int pcid = Open(out ActiveAssociation active, out Association assoc, out Socket socket);
            Command cmd = new Command().InitNActionRQ(assoc.NextMsgID(), UIDs.StorageCommitmentPushModel, UIDs.StorageCommitmentPushModel_InstanceUID, 1);
            Assert.Equal(0, active.Invoke(AssociationFactory.Instance.NewDimse(pcid, cmd, Request())).Get().Command.Status);
            // The requester leaves right after the success response, before any report.
            SCU.Close(ref active, ref assoc, ref socket, true);

            // Allows up to 10 s for the server to open its own association to the Receiver; its
            // calling AET is SERVER, from Source's connection.
            Assert.True(receiver.Got.WaitOne(10000));
            Assert.Equal("SERVER", receiver.CallingAET);
            Assert.Equal("1.2.7.1", receiver.Report.Dataset.GetString(Tags.TransactionUID));
        }

        [Fact]
        public void WrongRequestsAreRefused()
        {
            int pcid = Open(out ActiveAssociation active, out Association assoc, out Socket socket);
            try
            {
                // Each call takes a new message ID from the same association.
                int Status(string iuid, int action, Dataset ds) => active.Invoke(AssociationFactory.Instance.NewDimse(pcid,
                    new Command().InitNActionRQ(assoc.NextMsgID(), UIDs.StorageCommitmentPushModel, iuid, action), ds)).Get().Command.Status;
                // A wrong instance UID, action type 2 and a missing reference sequence each get
                // their own status: 0x0112, 0x0123 and 0x0115.
                Assert.Equal(0x0112, Status("1.2.3", 1, Request()));
                Assert.Equal(0x0123, Status(UIDs.StorageCommitmentPushModel_InstanceUID, 2, Request()));
                Assert.Equal(0x0115, Status(UIDs.StorageCommitmentPushModel_InstanceUID, 1, Request(references: false)));
            }
            finally
            {
                SCU.Close(ref active, ref assoc, ref socket, true);
            }

            // Through the client, a request without a transaction UID gets 0x0115, the same as one
            // without references.
            IDicomServiceStatus status = new StorageCommitmentClient().StorageCommitment(Dcm.Connection(port), Request(transaction: false));
            Assert.Equal(0x0115, ((DimseNStatus)status).Dimse.Command.Status);
            Assert.Throws<ArgumentNullException>(() => new StorageCommitmentClient().StorageCommitment(Dcm.Connection(port), null));
        }

        [Fact]
        public void FailedCommitsGetAFailureStatusAndNoReport()
        {
            Receiver recorder = new Receiver();
            DcmServiceRegistry services = AssociationFactory.Instance.NewDcmServiceRegistry();
            // Binds a separate Receiver to this association, so any report sent back on it would
            // be recorded.
            services.Bind(UIDs.StorageCommitmentPushModel, recorder.Recorder);
            int pcid = Open(out ActiveAssociation active, out Association assoc, out Socket socket, services);
            try
            {
                int Status() => active.Invoke(AssociationFactory.Instance.NewDimse(pcid,
                    new Command().InitNActionRQ(assoc.NextMsgID(), UIDs.StorageCommitmentPushModel, UIDs.StorageCommitmentPushModel_InstanceUID, 1), Request())).Get().Command.Status;
                // A nonzero status from Source is passed through as the response status, and an
                // exception from Source turns into 0x0110.
                source.Status = 0x0213;
                Assert.Equal(0x0213, Status());
                source.Fail = true;
                Assert.Equal(0x0110, Status());
                // Neither failure produces a report within 1.5 s.
                Assert.False(recorder.Got.WaitOne(1500));
            }
            finally
            {
                SCU.Close(ref active, ref assoc, ref socket, true);
            }
        }

        [Fact]
        public void ClientTakesAnEarlyReportAndGivesUpAfterTheTimeout()
        {
            int committerPort = Dcm.FreePort();
            Committer committer = new Committer { Early = true };
            committer.Start(new IPEndPoint(IPAddress.Loopback, committerPort), 2, Dcm.Policy());
            try
            {
                StorageCommitmentClient client = new StorageCommitmentClient();
                // The report came before the N-ACTION response: no wait for the 10 s timeout.
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // The call must finish within 5 s, well under the 10 s wait.
                DimseNStatus status = Assert.IsType<DimseNStatus>(client.StorageCommitment(Dcm.Connection(committerPort), Request()));
                Assert.InRange(watch.ElapsedMilliseconds, 0, 5000);
                Assert.Equal(Command.N_EVENT_REPORT_RQ, status.Dimse.Command.CommandField);

                // No report this time: the timeout is the result, not the earlier report.
                committer.Early = false;
                // Sets the private waitNEventReportTimeout field to 1000; with no report, the
                // client then returns an InternalStatus.
                typeof(StorageCommitmentClient).GetField("waitNEventReportTimeout", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(client, 1000);
                Assert.IsType<InternalStatus>(client.StorageCommitment(Dcm.Connection(committerPort), Request()));
            }
            finally
            {
                committer.Stop();
            }
        }
    }
}
