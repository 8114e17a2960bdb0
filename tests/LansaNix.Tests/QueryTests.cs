/*
 * Tests the worklist and query/retrieve servers by running the findscu and movescu tools against
 * them over loopback, with Source as the data source behind each server. Source records every call
 * and its keys, answers finds by matching its 30 records, and answers moves with a fixed status.
 * SlowMonitor wraps find results to add a delay and to show when the server disposes the monitor.
 * Each test starts one server through Start, and Dispose stops it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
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
    public class QueryTests : IDisposable
    {
        private readonly string folder = Dcm.NewFolder();
        private readonly int port = Dcm.FreePort();
        private readonly Source source = new Source();
        private readonly List<DicomServer> servers = new List<DicomServer>();

        /// <summary>
        /// Holds a few records and matches the query keys with a value against them
        /// ("*" at the end matches any rest); moves answer with MoveStatus.
        /// </summary>
        public class Source : IIADataSource
        {
            public readonly List<Dataset> Records = new List<Dataset>();
            public readonly List<string> Calls = new List<string>();
            public Dataset LastKeys;
            /// <summary>
            /// Delay is the pause in milliseconds between find results, and MoveStatus is the
            /// status that every move ends with.
            /// </summary>
            public int Delay, MoveStatus;
            public bool Disposed;
            /// <summary>
            /// When set, Find returns this status as its only result and does no matching.
            /// </summary>
            public IDicomServiceStatus Instead;

            public IDicomServiceMonitor Find(string callingAET, string callingIP, string calledAET, string modelUid, Dataset keys)
            {
                // Only the host part of callingIP is kept, so the logged call does not depend on
                // the client's port.
                Calls.Add(string.Join(" ", "find", callingAET, callingIP.Split(':')[0], calledAET, modelUid));
                LastKeys = keys;
                if (Instead != null) return new FindSCUMonitor(Instead);
                ArrayList matches = new ArrayList();
                // A record is returned only if every key matches it; Matches lets through the keys
                // that set no condition.
                foreach (Dataset record in Records.Where(r => keys.All(k => Matches(r, k))))
                    matches.Add(AssociationFactory.Instance.NewDimse(1, new Command(), record));
                return new SlowMonitor(this, new FindSCUMonitor(matches));
            }

            private static bool Matches(Dataset record, DcmElement key)
            {
                string value = key.GetString(0);
                // Sequences, the character set key, group-0000 keys and empty or "*" values always
                // match, so only flat keys with a real value filter records.
                if (key is SQElement || key.TagValue() == Tags.SpecificCharacterSet || (key.TagValue() >> 16) == 0 || string.IsNullOrEmpty(value) || value == "*") return true;
                string own = record.GetString(key.TagValue()) ?? "";
                // Example: PatientID=P* trims to "P" and matches "P1" and "P2" but not "MANY", and
                // a record that lacks the element is compared as "".
                return value.EndsWith("*") ? own.StartsWith(value.TrimEnd('*')) : own == value;
            }

            public IDicomServiceMonitor Move(string callingAET, string callingIP, string calledAET, string destination, string modelUid, Dataset keys)
            {
                Calls.Add(string.Join(" ", "move", callingAET, calledAET, destination, modelUid));
                LastKeys = keys;
                Command cmd = new Command();
                cmd.PutUS(Tags.Status, MoveStatus);
                // Move performs no sub-operations, and its single result carries MoveStatus.
                return new MoveSCUMonitor(cmd);
            }

            public int Commit(string callingAET, Dataset commitRequest, out DICOMConnection connection, out Dataset nEventReportRq)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Waits Delay milliseconds before each result after the first, and records its disposal.
        /// </summary>
        private class SlowMonitor : IDicomServiceMonitor
        {
            private readonly Source source;
            private readonly IDicomServiceMonitor inner;
            private int count;

            public SlowMonitor(Source source, IDicomServiceMonitor inner) { this.source = source; this.inner = inner; }
            public IDicomServiceStatus Next()
            {
                // count++ > 0 is false only on the first call, so the first result comes at once
                // and each later one comes after Delay milliseconds.
                if (count++ > 0) Thread.Sleep(source.Delay);
                return inner.Next();
            }
            /// <summary>
            /// Disposed is set before the inner monitor is disposed, which lets the cancel test see
            /// that the server released the monitor.
            /// </summary>
            public void Dispose() { source.Disposed = true; inner.Dispose(); }
        }

        private class QrServer : DicomServer
        {
            /// <summary>
            /// service is the inherited field the server answers with; here it is a QRService over
            /// the given source.
            /// </summary>
            public QrServer(IIADataSource source) { service = new QRService(source); }
        }

        public QueryTests()
        {
            for (int i = 1; i <= 30; i++)
            {
                Dataset r = new Dataset();
                r.PutPN(0x00100010L, "Name^" + i);
                r.PutLO(0x00100020L, i <= 2 ? "P" + i : "MANY");
                r.PutUI(Tags.StudyInstanceUID, "1.2.9." + i);
                r.PutCS(0x00080052L, "STUDY");
                source.Records.Add(r);
            }
        }

        public void Dispose()
        {
            foreach (DicomServer s in servers) s.Stop();
        }

        private void Start(DicomServer server)
        {
            server.Start(new IPEndPoint(IPAddress.Loopback, port), 4, Dcm.Policy());
            servers.Add(server);
        }

        private string[] Find(string options, out string output)
        {
            // Each call gets a new output folder, so the returned files are only that call's
            // responses, and sorting by name gives their order.
            string od = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(od);
            Dcm.Try("findscu", "-v -aet FINDSCU -aec SERVER -X -od \"" + od + "\" " + options + " 127.0.0.1 " + port, out output);
            return Directory.GetFiles(od).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void WorklistFindReturnsEachMatchThenSuccess()
        {
            Start(new WlmServer(source));
            string[] responses = Find("-W -k PatientID=P2 -k PatientName -k ScheduledProcedureStepSequence[0].Modality=CT", out string output);
            // Only record 2 has PatientID P2, and the sequence key matches every record.
            Assert.Single(responses);
            Assert.Equal("Name^2", FFormat.LoadHeader(responses[0]).GetString(0x00100010L));
            Assert.Contains("Received Final Find Response (Success)", output);
            Assert.Equal("find FINDSCU 127.0.0.1 SERVER 1.2.840.10008.5.1.4.31", source.Calls[0]);
            Assert.Equal("P2", source.LastKeys.GetString(0x00100020L));

            // A find with no match still ends with a Success final response, and no files are
            // written.
            Assert.Empty(Find("-W -k PatientID=NOBODY", out output));
            Assert.Contains("Received Final Find Response (Success)", output);
        }

        [Fact]
        public void QueryRetrieveFindAndMove()
        {
            Start(new QrServer(source));
            // P* selects the two records whose ID starts with P, and the empty StudyInstanceUID
            // key matches them all.
            string[] responses = Find("-S -k QueryRetrieveLevel=STUDY -k PatientID=P* -k StudyInstanceUID", out string output);
            Assert.Equal(new[] { "1.2.9.1", "1.2.9.2" }, responses.Select(r => FFormat.LoadHeader(r).GetString(Tags.StudyInstanceUID)));
            Assert.Contains("Received Final Find Response (Success)", output);
            Assert.Equal("find FINDSCU 127.0.0.1 SERVER 1.2.840.10008.5.1.4.1.2.2.1", source.Calls[0]);

            source.MoveStatus = 0xA801;
            // Source.Move returns 0xA801 unchanged, and the final response movescu prints reflects
            // that status.
            Dcm.Try("movescu", "-v -aet MOVESCU -aec SERVER -aem DEST -P -k QueryRetrieveLevel=STUDY -k StudyInstanceUID=1.2.9.1 127.0.0.1 " + port, out output);
            Assert.Equal("move MOVESCU SERVER DEST 1.2.840.10008.5.1.4.1.2.1.2", source.Calls[1]);
            Assert.Equal("1.2.9.1", source.LastKeys.GetString(Tags.StudyInstanceUID));
            Assert.Contains("Received Final Move Response (Refused: MoveDestinationUnknown)", output);
        }

        [Fact]
        public void CancelEndsTheResponsesAndDisposesTheMonitor()
        {
            Start(new WlmServer(source));
            // With 200 ms between results over 28 MANY records, cancelling after the first
            // response leaves 1 to 3 response files, depending on how many arrived before the
            // cancel took effect.
            source.Delay = 200;
            string[] responses = Find("-W --cancel 1 -k PatientID=MANY", out string output);
            Assert.Contains("Received Final Find Response (Cancel", output);
            Assert.InRange(responses.Length, 1, 3);
            Assert.True(source.Disposed);
        }

        [Fact]
        public void AcseOrTcpStatusEndsTheOperationAndTheServerGoesOn()
        {
            Start(new WlmServer(source));
            // An ACSE abort and a TCP status each end the find with no responses and no final
            // response, and the last find shows the server still answers afterwards.
            foreach (IDicomServiceStatus status in new IDicomServiceStatus[] { new AcseStatus(AcseStatus.ABORTED_ASSOCIATION, "gone"), new TcpIpStatus(null) })
            {
                source.Instead = status;
                Assert.Empty(Find("-W -k PatientID=P1", out string output));
                Assert.DoesNotContain("Final Find Response", output);
            }
            source.Instead = null;
            Assert.Single(Find("-W -k PatientID=P1", out string again));
        }
    }
}
