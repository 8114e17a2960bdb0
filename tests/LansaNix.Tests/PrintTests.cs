using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using LansaNix;
using PrintStandIn;
using RenbeBex;
using RenbeBex.data;
using RenbeBex.net;
using RenbeBex.scu;
using Xunit;

namespace LansaNix.Tests
{
    public class PrintTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder and free port, and xUnit creates a new instance
        /// for every test.
        /// </summary>
        private readonly string folder = Dcm.NewFolder();
        private readonly int port = Dcm.FreePort();
        /// <summary>
        /// Holds Stream, PrintSCP and Process objects in the order they were opened, and Dispose
        /// chooses by type how to release each one.
        /// </summary>
        private readonly ArrayList open = new ArrayList();

        private class Session : IFilmSession
        {
            public Dataset FilmSessionAttributes { get; set; }
            public string SopInstanceUid { get; set; }
            public ArrayList Boxes = new ArrayList();
            /// <summary>
            /// Each read returns a new enumerator over Boxes, so the session can be walked more
            /// than once.
            /// </summary>
            public IEnumerator FilmBoxes => Boxes.GetEnumerator();
            public IPresentationLut PresentationLut { get; set; }
        }

        private class Box : IFilmBox
        {
            public Dataset FilmBoxAttributes { get; set; }
            public string SopInstanceUid { get; set; }
            public ArrayList Images = new ArrayList();
            public IEnumerator ImageBoxes => Images.GetEnumerator();
            public IFilmSession FilmSession { get; set; }
        }

        private class Image : IImageBox
        {
            public Dataset ImageBoxAttributes { get; set; }
            public string SopInstanceUid { get; set; }
            public IFilmBox FilmBox { get; set; }
            public DataSourceI DataSource { get; set; }
        }

        private class Lut : IPresentationLut
        {
            public Dataset PresentationLutAttributes { get; set; }
            public string SopInstanceUid { get; set; }
        }

        public void Dispose()
        {
            // Anything in open that is neither a Stream nor a PrintSCP is cast to Process, so only
            // these three types may be added.
            foreach (object o in open) if (o is Stream s) s.Close(); else if (o is PrintSCP p) p.Stop(); else ((Process)o).Kill();
        }

        /// <summary>
        /// One film session with a presentation LUT and a film box of two image boxes, whose content
        /// comes from files made for the test.
        /// </summary>
        private Session FilmSession(string medium = "PAPER")
        {
            Session session = new Session { SopInstanceUid = "1.2.6.1", FilmSessionAttributes = new Dataset() };
            session.FilmSessionAttributes.PutIS(0x20000010L, 1);
            session.FilmSessionAttributes.PutCS(0x20000030L, medium);
            Lut lut = new Lut { SopInstanceUid = "1.2.6.2", PresentationLutAttributes = new Dataset() };
            lut.PresentationLutAttributes.PutCS(0x20500020L, "IDENTITY");
            session.PresentationLut = lut;
            Box box = new Box { SopInstanceUid = "1.2.6.3", FilmSession = session, FilmBoxAttributes = new Dataset() };
            box.FilmBoxAttributes.PutXX(0x20100010L, VRs.ST, "STANDARD\\1,2");
            box.FilmBoxAttributes.PutCS(0x20100040L, "PORTRAIT");
            box.FilmBoxAttributes.PutCS(0x20100050L, "8INX10IN");
            // The film box points back to its session through a one-item sequence, which Reference
            // builds from a class UID and the session's instance UID.
            box.FilmBoxAttributes.PutSQ(0x20100500L).AddItem(Reference("1.2.840.10008.5.1.1.1", session.SopInstanceUid));
            session.Boxes.Add(box);
            // Two image boxes, at positions 1 and 2, each read from its own file, box1.dcm or
            // box2.dcm.
            for (int position = 1; position <= 2; position++)
            {
                // 64 * 64 = 4096 byte values, each written as two hex digits, cycling from 00 to
                // ff sixteen times and joined with backslashes.
                string pixels = string.Join("\\", Enumerable.Range(0, 64 * 64).Select(i => (i % 256).ToString("x2")));
                string file = Dcm.Make(folder, "box" + position + ".dcm",
                    "(2020,0010) US " + position + "\n(2020,0020) CS [NORMAL]\n(2020,0110) SQ (Sequence with undefined length #=1)\n(fffe,e000) na (Item with undefined length #=1)\n" +
                    "(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(0028,0010) US 64\n(0028,0011) US 64\n(0028,0034) IS [1\\1]\n" +
                    "(0028,0100) US 8\n(0028,0101) US 8\n(0028,0102) US 7\n(0028,0103) US 0\n(7fe0,0010) OB " + pixels + "\n" +
                    "(fffe,e00d) na (ItemDelimitationItem)\n(fffe,e0dd) na (SequenceDelimitationItem)\n");
                // The stream is not closed here because the parser given to FileDataSource was
                // made from it, so it stays in open until Dispose.
                Stream ins = new BufferedStream(File.OpenRead(file));
                open.Add(ins);
                FFormat.LoadHeader(ins, out Dataset ds, out DcmParser parser);
                box.Images.Add(new Image { FilmBox = box, ImageBoxAttributes = ds, DataSource = new FileDataSource(ds, parser) });
            }
            return session;
        }

        private static Dataset Reference(string cuid, string uid)
        {
            Dataset item = new Dataset();
            item.PutUI(0x00081150L, cuid);
            item.PutUI(0x00081155L, uid);
            return item;
        }

        private PrintSCP StandIn()
        {
            PrintSCP printer = new PrintSCP();
            printer.Start(new IPEndPoint(IPAddress.Loopback, port), 4, PrintSCP.Policy());
            open.Add(printer);
            return printer;
        }

        [Fact]
        public void PrintOnDcmprscpIsAccepted()
        {
            // dcmprscp gets a database folder under the test folder, and the last assertion
            // expects that folder to hold files after printing.
            string db = Path.Combine(folder, "db");
            Directory.CreateDirectory(db);
            string config = Path.Combine(folder, "print.cfg");
            File.WriteAllText(config, "[[GENERAL]]\n[DATABASE]\nDirectory = " + db + "\n[PRINT]\nDirectory = " + folder + "\n[[COMMUNICATION]]\n" +
                "[PRINTER]\nAetitle = PRINTSCP\nDescription = test printer\nHostname = localhost\nPort = " + port + "\nType = LOCALPRINTER\n" +
                "DisplayFormat = 1,1\\1,2\nFilmSizeID = 8INX10IN\\14INX17IN\nMagnificationType = REPLICATE\\NONE\nMaxDensity = 320\nMinDensity = 20\n" +
                "MaxPDU = 16384\nMediumType = PAPER\\CLEAR FILM\nSupports12Bit = true\nSupportsPresentationLUT = true\nPresentationLUTMatchRequired = false\n" +
                "PresentationLUTinFilmSession = false\nImplicitOnly = false\n");
            // The -p argument names the [PRINTER] section written above, and the process runs in
            // the test folder.
            Process scp = Process.Start(new ProcessStartInfo("dcmprscp", "-c \"" + config + "\" -p PRINTER") { UseShellExecute = false, WorkingDirectory = folder });
            open.Add(scp);
            // Polls echoscu up to 40 times, 250 ms apart (about 10 seconds in all), until it exits
            // with 0, which shows the printer is listening.
            for (int i = 0; i < 40 && Dcm.Try("echoscu", "-aec PRINTSCP 127.0.0.1 " + port, out string echo) != 0; i++)
                Thread.Sleep(250);

            IDicomServiceStatus status = new PrintSCU().Print(Dcm.Connection(port, "PRINTSCP"), FilmSession());
            DimseNStatus print = Assert.IsType<DimseNStatus>(status);
            // The status returned is an N-ACTION response, and status 0 here means success.
            Assert.Equal(Command.N_ACTION_RQ | Command.RSP, print.Dimse.Command.CommandField);
            Assert.Equal(0, print.Dimse.Command.Status);
            Assert.NotEmpty(Directory.GetFiles(db, "*", SearchOption.AllDirectories));
        }

        [Theory]
        [InlineData("PrintJob.NGet")]
        [InlineData("PrintJob.NEventReport")]
        public void PrintOnTheStandInFollowsTheJobAndDeletesTheBoxes(string tracking)
        {
            PrintSCP printer = StandIn();
            PrintSCU scu = new PrintSCU();
            // The theory value is written into the private instance field trackingServiceOption,
            // so each run prints with one of the two inline values.
            typeof(PrintSCU).GetField("trackingServiceOption", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(scu, tracking);
            // endPrinting is static, so every PrintSCU in the process shares its value, and the
            // test sets it before printing.
            FieldInfo endPrinting = typeof(PrintSCU).GetField("endPrinting", BindingFlags.NonPublic | BindingFlags.Static);
            // As an earlier finished job leaves it.
            endPrinting.SetValue(null, true);
            IDicomServiceStatus status = scu.Print(Dcm.Connection(port, "PRINTSCP"), FilmSession(), PrintSCP.GrayscaleMeta);

            Assert.Equal(0, ((DimseNStatus)status).Dimse.Command.Status);
            if (tracking == "PrintJob.NEventReport")
            {
                // With event-report tracking, endPrinting is true again once the job is over.
                Assert.True((bool)endPrinting.GetValue(null));
                // The boxes are deleted once the printer reported this job done.
                Assert.InRange(printer.Log.FindIndex(l => l.StartsWith("event ")), 0, printer.Log.IndexOf("delete 1.2.6.3"));
            }
            // Two "set" log entries ending in " 1" are expected, and the session holds two image
            // boxes.
            Assert.Equal(2, printer.Log.Count(l => l.StartsWith("set ") && l.EndsWith(" 1")));
            Assert.Contains("delete 1.2.6.3", printer.Log);
            Assert.Equal("delete 1.2.6.1", printer.Log.Last(l => !l.StartsWith("event ")));
            Assert.DoesNotContain("1.2.6.1", printer.Instances.Keys);

            // The same client prints a second session that differs only in its medium, "BLUE
            // FILM", and the expected status is 0x0106 instead of 0.
            status = scu.Print(Dcm.Connection(port, "PRINTSCP"), FilmSession("BLUE FILM"), PrintSCP.GrayscaleMeta);
            Assert.Equal(0x0106, ((DimseNStatus)status).Dimse.Command.Status);
        }

        [Fact]
        public void PrintAndJobQueriesEndWhenThePrinterRefusesTheirClass()
        {
            // A server with one connection, started with Dcm.EchoOnlyPolicy; the assertions below
            // expect the print association to be rejected and every query to return null.
            var echoOnly = new RenbeBex.scp.MppsServer(new NetworkTests.PpsSource());
            echoOnly.Start(new IPEndPoint(IPAddress.Loopback, port), 1, Dcm.EchoOnlyPolicy());
            try
            {
                AcseStatus status = Assert.IsType<AcseStatus>(new PrintSCU().Print(Dcm.Connection(port), FilmSession()));
                Assert.Equal(AcseStatus.REJECTED_ASSOCIATION, status.ErrorCode);
                // Each static query returns null when its association is refused; none of them
                // throws.
                Assert.Null(PrintSCU.GetJobStatus(Dcm.Connection(port), "1.2.3"));
                Assert.Null(PrintSCU.GetPrinterStatus(Dcm.Connection(port)));
                Assert.Null(PrintSCU.GetPrinterQueue(Dcm.Connection(port)));
                // Action 2 with a null priority returns null here, while action 1 with a null
                // priority throws further down.
                Assert.Null(PrintSCU.ManipulatePrinterQueue(Dcm.Connection(port), 2, null, "1.2.3", "OWNER"));
                // Each released its association: the server's one connection is free again.
                Assert.Equal(0, Dcm.Try("echoscu", "-aec SERVER 127.0.0.1 " + port, out string output));
            }
            finally
            {
                // Stopped in finally because this server is not in open.
                echoOnly.Stop();
            }
        }

        [Fact]
        public void PrinterQueriesAndQueueManagement()
        {
            PrintSCP printer = StandIn();
            new PrintSCU().Print(Dcm.Connection(port, "PRINTSCP"), FilmSession(), PrintSCP.GrayscaleMeta);
            string job = printer.Instances.Single(i => i.Value == PrintSCP.PrintJob).Key;
            DICOMConnection connection = Dcm.Connection(port, "PRINTSCP");

            // More calls than the printer's 4 connections: each must release its association.
            for (int call = 0; call < 6; call++)
            {
                Dimse jobStatus = PrintSCU.GetJobStatus(connection, job);
                Assert.Equal(0, jobStatus.Command.Status);
                Assert.Equal("DONE", jobStatus.Dataset.GetString(0x21000020L));
            }
            Assert.Equal("NORMAL", PrintSCU.GetPrinterStatus(connection).GetString(0x21100010L));
            Assert.Equal("EMPTY", PrintSCU.GetPrinterQueue(connection).GetString(0x21200010L));
            Assert.Equal("HIGH", PrintSCU.ManipulatePrinterQueue(connection, 1, "HIGH", job, "OWNER").GetString(0x20000020L));
            Assert.Contains("queue 1 HIGH", printer.Log);

            // Action 1 needs a priority: null throws ArgumentNullException, and a value outside
            // the accepted set, such as URGENT, throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentNullException>(() => PrintSCU.ManipulatePrinterQueue(connection, 1, null, job, "OWNER"));
            Assert.Throws<ArgumentOutOfRangeException>(() => PrintSCU.ManipulatePrinterQueue(connection, 1, "URGENT", job, "OWNER"));
            // This connection has a local AET and an endpoint but no remote AET. Every call below
            // throws ArgumentNullException with it, including action 2 with a null priority, which
            // returned null above with a full connection.
            DICOMConnection noRemote = new DICOMConnection { localAET = "CLIENT", remoteEP = connection.remoteEP };
            Assert.Throws<ArgumentNullException>(() => PrintSCU.GetJobStatus(noRemote, job));
            Assert.Throws<ArgumentNullException>(() => PrintSCU.GetPrinterStatus(noRemote));
            Assert.Throws<ArgumentNullException>(() => PrintSCU.GetPrinterQueue(noRemote));
            Assert.Throws<ArgumentNullException>(() => PrintSCU.ManipulatePrinterQueue(noRemote, 2, null, job, "OWNER"));
            Assert.Throws<ArgumentNullException>(() => new PrintSCU().Print(noRemote, FilmSession()));
        }
    }
}
