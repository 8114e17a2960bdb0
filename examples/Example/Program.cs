/*
 * Turns the one image named on the command line into a DICOM file beside it, reads that file's
 * header back and prints it, then starts an MPPS server in this process on the loopback endpoint
 * and sends it an N-CREATE built from the file. Steps is the server's data source: Create prints
 * the request it gets and returns 0, and Set returns 0. The server is stopped in the finally
 * block, so Stop runs even when the request throws.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using LansaNix;
using RenbeBex;
using RenbeBex.data;
using RenbeBex.net;
using RenbeBex.scp;
using RenbeBex.scu;

namespace Example
{
    /// <summary>
    /// Dicomizes the JPEG given on the command line, reads the file back, and reports it as a
    /// performed procedure step to an MPPS server of its own on 127.0.0.1:11112.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Keeps the performed procedure steps it is sent.
        /// </summary>
        private class Steps : IPPSDataSource
        {
            public int Create(string callingAET, string callingIP, string calledAET, string uid, Dataset ds)
            {
                Console.WriteLine("Server: N-CREATE from {0} for {1}, patient {2}", callingAET, uid, ds.GetString(0x00100010L));
                return 0;
            }

            public int Set(string callingAET, string callingIP, string calledAET, string uid, Dataset ds) => 0;
        }

        public static int Main(string[] args)
        {
            // Anything other than exactly one argument prints the usage line and exits with code 1
            // before any file is touched.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: Example.exe image.jpg");
                return 1;
            }
            Logator.InitializeQualaroLog(".", "logs", "example.log", false);

            // Path.ChangeExtension replaces only the last extension in the same directory; for
            // example "scans/a.jpg" becomes "scans/a.dcm", and an existing file of that name is
            // the target.
            string dcm = Path.ChangeExtension(args[0], ".dcm");
            Dataset attributes = new Dataset();
            attributes.PutUI(Tags.SOPInstanceUID, "1.2.826.0.1.3680043.2.403.1.99.1");
            attributes.PutPN(0x00100010L, "Doe^John");
            attributes.PutLO(0x00100020L, "EXAMPLE-1");
            FFormat.DicomizeImage(args[0], dcm, attributes);

            Dataset header = FFormat.LoadHeader(dcm);
            Console.WriteLine("Wrote {0}: {1}, {2}x{3} {4}, patient {5}", dcm, UIDs.GetName(header.GetString(Tags.SOPClassUID)),
                header.GetString(Tags.Columns), header.GetString(Tags.Rows), header.GetString(Tags.PhotometricInterpretation), header.GetString(0x00100010L));

            XmlDocument policy = new XmlDocument();
            // The policy is read from the program's base directory rather than the working
            // directory, and it is loaded before the server starts.
            policy.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AcceptorPolicy.xml"));
            MppsServer server = new MppsServer(new Steps());
            // The same endpoint is both where the server listens and the connection's remoteEP, so
            // the request reaches this process's own server.
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Loopback, 11112);
            server.Start(endPoint, 5, policy);
            try
            {
                DICOMConnection connection = new DICOMConnection { localAET = "EXAMPLE", remoteAET = "MPPS", remoteEP = endPoint };
                Dimse rsp = MppsSCU.Create(connection, dcm, "1.2.826.0.1.3680043.2.403.1.99.2");
                Console.WriteLine("N-CREATE status: {0}", RenbeBex.dict.Status.ToHexString(rsp.Command.Status));
            }
            finally
            {
                server.Stop();
            }
            return 0;
        }
    }
}
