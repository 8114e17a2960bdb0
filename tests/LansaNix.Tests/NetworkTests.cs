/*
 * Tests DICOM networking on loopback, with dcmtk's echoscu and the library's SCU classes as
 * clients. Each test starts an MPPS server on a free port with the shipped acceptor policy and a
 * limit of one connection, and Dispose stops it. Several tests stop it early, so Stop must also
 * work when called a second time. PpsSource records every N-CREATE and N-SET that reaches the
 * server and answers with a chosen status. WatchedServer and IanServer test the accept loop and a
 * server written as a caller would write one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using LansaNix;
using RenbeBex;
using RenbeBex.data;
using RenbeBex.net;
using RenbeBex.scp;
using RenbeBex.scu;
using Xunit;

namespace LansaNix.Tests
{
    public class NetworkTests : IDisposable
    {
        private readonly string folder = Dcm.NewFolder();
        /// <summary>
        /// The port is found free and then given back, and the server binds it afterwards in the
        /// constructor.
        /// </summary>
        private readonly int port = Dcm.FreePort();
        private readonly PpsSource source = new PpsSource();
        private readonly MppsServer server;

        /// <summary>
        /// Records each call and answers with the status it is told to.
        /// </summary>
        public class PpsSource : IPPSDataSource
        {
            /// <summary>
            /// Server threads write to these lists, so Record locks before adding. Tests read them
            /// after each call has returned.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public readonly List<Dataset> Datasets = new List<Dataset>();
            public int Status;

            public int Create(string callingAET, string callingIP, string calledAET, string uid, Dataset ds) => Record("create", callingAET, callingIP, calledAET, uid, ds);
            public int Set(string callingAET, string callingIP, string calledAET, string uid, Dataset ds) => Record("set", callingAET, callingIP, calledAET, uid, ds);

            private int Record(string call, string callingAET, string callingIP, string calledAET, string uid, Dataset ds)
            {
                lock (Calls)
                {
                    Calls.Add(string.Join(" ", call, callingAET, callingIP.Split(':')[0], calledAET, uid));
                    Datasets.Add(ds);
                }
                return Status;
            }
        }

        public NetworkTests()
        {
            // The log is written to this test's folder so the echo test can read the server's
            // rejection message from it.
            Logator.InitializeQualaroLog(folder, "", "net.log", true);
            server = new MppsServer(source);
            // The limit of 1 is what lets a second concurrent association be refused in the echo
            // test.
            server.Start(new IPEndPoint(IPAddress.Loopback, port), 1, Dcm.Policy());
        }

        public void Dispose()
        {
            server.Stop();
        }

        /// <summary>
        /// Offers one context for the given abstract syntax with Implicit VR Little Endian only.
        /// The pcid is returned so the test can look up that context's result.
        /// </summary>
        private static AAssociateRQ Request(string sopClass, out int pcid)
        {
            AAssociateRQ rq = AssociationFactory.Instance.NewAAssociateRQ();
            rq.CallingAET = "CLIENT";
            rq.CalledAET = "SERVER";
            pcid = rq.NextPCID();
            rq.AddPresContext(AssociationFactory.Instance.NewPresContext(pcid, sopClass, new[] { UIDs.ImplicitVRLittleEndian }));
            return rq;
        }

        [Fact]
        public void EchoscuGetsSuccessfulEchoAndSecondAssociationIsRefused()
        {
            Assert.Equal(0, Dcm.Try("echoscu", "-aet ECHO -aec SERVER 127.0.0.1 " + port, out string output));

            // Keeping this association open uses up the server's one connection.
            IDicomServiceStatus status = SCU.Open(Dcm.Connection(port), Request(UIDs.Verification, out int pcid), out ActiveAssociation active, out Association assoc, out Socket socket, null);
            Assert.Equal(AcseStatus.ACCEPTED_ASSOCIATION, ((AcseStatus)status).ErrorCode);
            // With the connection taken, echoscu fails and the server logs the rejection.
            Assert.NotEqual(0, Dcm.Try("echoscu", "-aet ECHO -aec SERVER 127.0.0.1 " + port, out output));
            Assert.Contains("Rejected incoming tcp connections: <1>", File.ReadAllText(Path.Combine(folder, "net.log")));
            // Close with release sets the caller's assoc to null through ref. After that the slot
            // is free, and echoscu works again.
            SCU.Close(ref active, ref assoc, ref socket, true);
            Assert.Null(assoc);
            Assert.Equal(0, Dcm.Try("echoscu", "-aet ECHO -aec SERVER 127.0.0.1 " + port, out output));
        }

        [Fact]
        public void ContextsThePolicyLacksAreRefused()
        {
            // Three contexts, each meant to end differently: an abstract syntax the policy lacks,
            // MPPS with Explicit VR Big Endian only, and Verification with an unknown syntax plus
            // Explicit VR Little Endian.
            AAssociateRQ rq = Request("1.2.840.10008.5.1.4.1.1.2", out int ct);
            int mpps = rq.NextPCID();
            rq.AddPresContext(AssociationFactory.Instance.NewPresContext(mpps, UIDs.ModalityPerformedProcedureStep, new[] { UIDs.ExplicitVRBigEndian }));
            int echo = rq.NextPCID();
            rq.AddPresContext(AssociationFactory.Instance.NewPresContext(echo, UIDs.Verification, new[] { "1.2.3", UIDs.ExplicitVRLittleEndian }));
            IDicomServiceStatus status = SCU.Open(Dcm.Connection(port), rq, out ActiveAssociation active, out Association assoc, out Socket socket, null);
            try
            {
                Assert.Equal(AcseStatus.ACCEPTED_ASSOCIATION, ((AcseStatus)status).ErrorCode);
                Assert.Null(assoc.GetAcceptedTransferSyntaxUID(ct));
                Assert.Equal(PresContext.ABSTRACT_SYNTAX_NOT_SUPPORTED, assoc.AAssociateAC.GetPresContext(ct).Result);
                Assert.Equal(PresContext.TRANSFER_SYNTAXES_NOT_SUPPORTED, assoc.AAssociateAC.GetPresContext(mpps).Result);
                Assert.Equal(UIDs.ExplicitVRLittleEndian, assoc.GetAcceptedTransferSyntaxUID(echo));
                // Looking a context up by its abstract and transfer syntax pair finds only the
                // pair that was accepted.
                Assert.Null(assoc.GetAcceptedPresContext(UIDs.Verification, UIDs.ImplicitVRLittleEndian));
                Assert.Equal(echo, assoc.GetAcceptedPresContext(UIDs.Verification, UIDs.ExplicitVRLittleEndian).pcid());
            }
            finally
            {
                // Closing in finally frees the server's single connection even when an assertion
                // fails.
                SCU.Close(ref active, ref assoc, ref socket, true);
            }
        }

        [Fact]
        public void OpenWithoutListenerGivesTcpIpStatusAndStopFreesThePort()
        {
            server.Stop();
            // With nothing listening, Open returns a TcpIpStatus and no active association.
            IDicomServiceStatus status = SCU.Open(Dcm.Connection(port), Request(UIDs.Verification, out int pcid), out ActiveAssociation active, out Association assoc, out Socket socket, null);
            Assert.IsType<TcpIpStatus>(status);
            Assert.Null(active);

            // Binding a new server to the same port proves that Stop released it.
            var again = new MppsServer(source);
            again.Start(new IPEndPoint(IPAddress.Loopback, port), 2, Dcm.Policy());
            Assert.Equal(0, Dcm.Try("echoscu", "-aec SERVER 127.0.0.1 " + port, out string output));
            again.Stop();
        }

        /// <summary>
        /// A server whose accept loop records how it ended: the test host ignores what a pool
        /// thread throws, where a program is ended by it.
        /// </summary>
        private class WatchedServer : RenbeBex.server.Server
        {
            public Exception Thrown;
            public readonly System.Threading.ManualResetEvent Ended = new System.Threading.ManualResetEvent(false);

            /// <summary>
            /// Closes each accepted socket and returns true from IsSockedClosedByHandler.
            /// </summary>
            private class Closer : HandlerI
            {
                public void Handle(object s) => ((Socket)s).Close();
                public bool IsSockedClosedByHandler() => true;
            }

            public WatchedServer() : base(new Closer()) { }

            /// <summary>
            /// Whether a connection to port is accepted and handed to the handler, which closes it.
            /// </summary>
            public static bool Serves(int port)
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    client.ReceiveTimeout = 5000;
                    // A read of 0 bytes means the server closed the connection, so it was handled.
                    // A timeout or reset surfaces as IOException and counts as not served.
                    try { return client.GetStream().Read(new byte[1], 0, 1) == 0; }
                    catch (IOException) { return false; }
                }
            }

            /// <summary>
            /// Records any exception the accept loop throws and sets Ended on every way out, so the
            /// test can wait for the loop's end.
            /// </summary>
            public override void Run(object listener)
            {
                try { base.Run(listener); }
                catch (Exception e) { Thrown = e; }
                Ended.Set();
            }
        }

        [Fact]
        public void StoppedServersEndTheirAcceptLoopAndRefuseConnections()
        {
            server.Stop();
            // Twenty start and stop cycles give a race between Stop and the accept loop repeated
            // chances to show.
            for (int cycle = 0; cycle < 20; cycle++)
            {
                var fresh = new WatchedServer();
                fresh.Start(new IPEndPoint(IPAddress.Loopback, port));
                fresh.Stop();
                // After Stop the port must refuse connections at once, and the loop must end
                // within 5 seconds without throwing.
                Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
                Assert.True(fresh.Ended.WaitOne(5000));
                Assert.Null(fresh.Thrown);
            }

            // The same server started again serves again.
            var same = new WatchedServer();
            // Restarting one instance must serve each time, so Stop must leave it able to start
            // again.
            for (int cycle = 0; cycle < 20; cycle++)
            {
                same.Start(new IPEndPoint(IPAddress.Loopback, port));
                Assert.True(WatchedServer.Serves(port));
                same.Stop();
            }
            Assert.Null(same.Thrown);
        }

        [Fact]
        public void ClientsGiveUpWhenTheirContextIsRefused()
        {
            server.Stop();
            var echoOnly = new MppsServer(source);
            // The echo-only policy refuses every context these clients need, while its limit of 1
            // still allows echoscu.
            echoOnly.Start(new IPEndPoint(IPAddress.Loopback, port), 1, Dcm.EchoOnlyPolicy());
            try
            {
                Assert.Null(IanSCU.Create(Dcm.Connection(port), new Study { StudyInstanceUID = "1.2.5" }, "1.2.5.99"));
                Assert.Null(MppsSCU.Create(Dcm.Connection(port), new Dataset(), "1.2.3.79"));
                Assert.Null(MppsSCU.Set(Dcm.Connection(port), new Dataset(), "1.2.3.79"));
                Assert.IsType<InternalStatus>(new StorageCommitmentClient().StorageCommitment(Dcm.Connection(port), new Dataset()));
                // Each released its association: the server's one connection is free again.
                Assert.Equal(0, Dcm.Try("echoscu", "-aec SERVER 127.0.0.1 " + port, out string output));
                Assert.Empty(source.Calls);
            }
            finally
            {
                echoOnly.Stop();
            }
        }

        [Fact]
        public void MppsCreateAndSetReachTheDataSource()
        {
            Dataset ds = new Dataset();
            ds.PutCS(0x00400252L, "IN PROGRESS");
            ds.PutPN(0x00100010L, "Doe^John");
            // A 40000-character LT value checks that a large dataset arrives whole at the data
            // source.
            ds.PutLT(0x00204000L, new string('x', 40000));
            source.Status = 0;
            Dimse rsp = MppsSCU.Create(Dcm.Connection(port), ds, "1.2.3.77");
            Assert.Equal(0, rsp.Command.Status);
            Assert.Equal("1.2.3.77", rsp.Command.AffectedSOPInstanceUID);
            Assert.Equal("create CLIENT 127.0.0.1 SERVER 1.2.3.77", source.Calls[0]);
            Assert.Equal("IN PROGRESS", source.Datasets[0].GetString(0x00400252L));
            Assert.Equal(40000, source.Datasets[0].GetString(0x00204000L).Length);

            // The data source's non-zero status must come back unchanged as the N-SET response
            // status.
            source.Status = 0x0110;
            ds.PutCS(0x00400252L, "COMPLETED");
            Assert.Equal(0x0110, MppsSCU.Set(Dcm.Connection(port), ds, "1.2.3.77").Command.Status);
            Assert.Equal("set CLIENT 127.0.0.1 SERVER 1.2.3.77", source.Calls[1]);
            Assert.Equal("COMPLETED", source.Datasets[1].GetString(0x00400252L));

            // The path overloads send the dataset read from the file. Datasets[3] is the fourth
            // call, the Set made from that file.
            string file = Dcm.Make(folder, "pps.dcm", "(0008,0016) UI [1.2.840.10008.3.1.2.3.3]\n(0008,0018) UI [1.2.3.78]\n(0040,0252) CS [DISCONTINUED]\n");
            source.Status = 0;
            Assert.Equal(0, MppsSCU.Create(Dcm.Connection(port), file, "1.2.3.78").Command.Status);
            Assert.Equal(0, MppsSCU.Set(Dcm.Connection(port), file, "1.2.3.78").Command.Status);
            Assert.Equal("DISCONTINUED", source.Datasets[3].GetString(0x00400252L));

            // A connection with no remote AE or endpoint is refused with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => MppsSCU.Create(new DICOMConnection { localAET = "CLIENT" }, file, "1.2.3.78"));
            Assert.Throws<ArgumentNullException>(() => MppsSCU.Set(new DICOMConnection { localAET = "CLIENT" }, file, "1.2.3.78"));
        }

        /// <summary>
        /// An instance availability notification SCP, as a caller writes one.
        /// </summary>
        private class IanServer : DicomServer
        {
            public Dataset Received;

            private class Service : DcmServiceBase
            {
                private readonly IanServer owner;
                public Service(IanServer owner) { this.owner = owner; }

                /// <summary>
                /// Keeps the received dataset on the owning server, where the test thread reads it
                /// after Create has returned.
                /// </summary>
                protected override Dataset DoNCreate(ActiveAssociation assoc, Dimse rq, Command rspCmd)
                {
                    owner.Received = rq.Dataset;
                    return null;
                }
            }

            /// <summary>
            /// The base class's service field is replaced so that N-CREATE requests reach this
            /// Service.
            /// </summary>
            public IanServer() { service = new Service(this); }
        }

        [Fact]
        public void IanCreateSendsTheStudy()
        {
            var ian = new IanServer();
            int ianPort = Dcm.FreePort();
            // A separate port and server, with a limit of 2, so the MPPS server from the
            // constructor keeps running.
            ian.Start(new IPEndPoint(IPAddress.Loopback, ianPort), 2, Dcm.Policy());
            try
            {
                Study study = new Study { StudyInstanceUID = "1.2.5" };
                Series series = new Series { SeriesInstanceUID = "1.2.5.1" };
                // One instance, with availability ONLINE and retrieve AE "ARCHIVE", nested under
                // the series and the study.
                series.Instances.Add(new InstanceIAN(InstanceAvailability.ONLINE, "ARCHIVE") { SopClassUID = UIDs.SecondaryCaptureImageStorage, SopInstanceUID = "1.2.5.1.1" });
                study.Series.Add(series);

                Dimse rsp = IanSCU.Create(Dcm.Connection(ianPort), study, "1.2.5.99");
                Assert.Equal(0, rsp.Command.Status);
                Assert.Equal("1.2.5", ian.Received.GetString(Tags.StudyInstanceUID));
                // The notification must nest the series inside ReferencedSeriesSequence, and the
                // instance inside that item's ReferencedSOPSequence.
                Dataset seriesItem = ian.Received.GetItem(Tags.ReferencedSeriesSequence);
                Assert.Equal("1.2.5.1", seriesItem.GetString(Tags.SeriesInstanceUID));
                Dataset sop = seriesItem.GetItem(Tags.ReferencedSOPSequence);
                Assert.Equal("1.2.5.1.1", sop.GetString(Tags.SOPInstanceUID));
                Assert.Equal("ONLINE", sop.GetString(Tags.InstanceAvailability));
                Assert.Equal("ARCHIVE", sop.GetString(Tags.RetrieveAETitle));
            }
            finally
            {
                ian.Stop();
            }
        }
    }
}
