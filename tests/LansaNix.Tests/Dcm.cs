using System;
using System.Diagnostics;
using System.IO;
using RenbeBex;

namespace LansaNix.Tests
{
    /// <summary>
    /// Test files made and read by dcmtk's tools, in a fresh folder per test class.
    /// </summary>
    public static class Dcm
    {
        static Dcm()
        {
            Logator.InitializeQualaroLog(Path.GetTempPath(), "lansanix-tests", "tests.log", true);
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lansanix-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Runs a dcmtk tool (or any program) and returns its standard output; fails on a non-zero exit.
        /// </summary>
        public static string Run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                string errors = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(program + " " + arguments + ": " + output + errors);
                return output;
            }
        }

        /// <summary>
        /// A DICOM file from dcmdump-style lines, written by dump2dcm with the given options.
        /// </summary>
        public static string Make(string folder, string name, string dump, string options = "+te")
        {
            string dumpFile = Path.Combine(folder, name + ".txt");
            File.WriteAllText(dumpFile, dump);
            string file = Path.Combine(folder, name);
            // dump2dcm exits 0 even when it writes nothing, so the file itself is checked.
            Try("dump2dcm", options + " +l 4000000 \"" + dumpFile + "\" \"" + file + "\"", out string output);
            if (!File.Exists(file)) throw new InvalidOperationException("dump2dcm: " + output);
            return file;
        }

        /// <summary>
        /// Runs a program and returns its exit code with what it printed.
        /// </summary>
        public static int Try(string program, string arguments, out string output)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(info))
            {
                var errors = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd() + errors.Result;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// A loopback port free at the time of the call.
        /// </summary>
        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static System.Xml.XmlDocument Policy()
        {
            var policy = new System.Xml.XmlDocument();
            policy.Load(Path.Combine(Path.GetDirectoryName(typeof(RenbeBex.Logator).Assembly.Location), "AcceptorPolicy.xml"));
            return policy;
        }

        /// <summary>
        /// An acceptor policy with Verification alone, for servers that refuse every other context.
        /// </summary>
        public static System.Xml.XmlDocument EchoOnlyPolicy()
        {
            var policy = new System.Xml.XmlDocument();
            policy.LoadXml("<AcceptorPolicy><PresContext AbstractSyntax=\"1.2.840.10008.1.1\"><TransferSyntax>1.2.840.10008.1.2</TransferSyntax></PresContext></AcceptorPolicy>");
            return policy;
        }

        public static LansaNix.DICOMConnection Connection(int port, string called = "SERVER")
        {
            return new LansaNix.DICOMConnection { localAET = "CLIENT", remoteAET = called, remoteEP = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, port) };
        }

        public static string Dump(string file)
        {
            return Run("dcmdump", "-M +L \"" + file + "\"");
        }

        public const string Image16 =
            "(0008,0016) UI =SecondaryCaptureImageStorage\n" +
            "(0008,0018) UI [1.2.3.4.5]\n" +
            "(0008,1140) SQ (Sequence with undefined length #=1)\n" +
            "(fffe,e000) na (Item with undefined length #=2)\n" +
            "(0008,1150) UI [1.2.3]\n" +
            "(0008,1155) UI [1.2.3.4]\n" +
            "(fffe,e00d) na (ItemDelimitationItem)\n" +
            "(fffe,e0dd) na (SequenceDelimitationItem)\n" +
            "(0010,0010) PN [Doe^John]\n" +
            "(0028,0002) US 1\n" +
            "(0028,0004) CS [MONOCHROME2]\n" +
            "(0028,0010) US 2\n" +
            "(0028,0011) US 2\n" +
            "(0028,0100) US 16\n" +
            "(0028,0101) US 16\n" +
            "(0028,0102) US 15\n" +
            "(0028,0103) US 0\n" +
            "(7fe0,0010) OW 0001\\0002\\0003\\0004\n" +
            "(7fe1,0010) LO [TRAILING]\n";
    }
}
