/*
 * Tests that build a DICOMDIR from small Secondary Capture files and read it back. Each test
 * instance gets its own temporary folder, and Image writes input files there with dump2dcm. The
 * first test dumps the DICOMDIR with dcmdump and walks its record offsets to check the patient,
 * study, series and image tree, the file set's names, and when a run is refused. The second test
 * loads the same kind of DICOMDIR into FileSet objects.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RenbeBex;
using RenbeBex.data;
using Xunit;

namespace LansaNix.Tests
{
    public class DicomDirTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and both
        /// tests can use the names "cd" and "a.dcm" without clashing.
        /// </summary>
        private readonly string folder = Dcm.NewFolder();

        /// <summary>
        /// The patient string is used both as the name suffix and as PatientID. Dcm.Make's default
        /// "+te" writes Explicit VR Little Endian, which the load test expects as the instance's
        /// transfer syntax.
        /// </summary>
        private string Image(string name, string patient, string study, string series, string instance)
        {
            return Dcm.Make(folder, name,
                "(0008,0016) UI =SecondaryCaptureImageStorage\n(0008,0018) UI [" + instance + "]\n(0008,0060) CS [OT]\n" +
                "(0010,0010) PN [Name^" + patient + "]\n(0010,0020) LO [" + patient + "]\n" +
                "(0020,000d) UI [" + study + "]\n(0020,000e) UI [" + series + "]\n(0020,0013) IS [1]\n");
        }

        [Fact]
        public void CreateDicomDIRLinksPatientStudySeriesAndImageRecords()
        {
            // Two series of one study for PAT1 and one series for PAT2 give 2 patients, 2 studies,
            // 3 series and 3 images.
            string[] files = {
                Image("a.dcm", "PAT1", "1.2.1", "1.2.1.1", "1.2.1.1.1"),
                Image("b.dcm", "PAT1", "1.2.1", "1.2.1.2", "1.2.1.2.1"),
                Image("c.dcm", "PAT2", "1.2.2", "1.2.2.1", "1.2.2.1.1") };
            string cd = Path.Combine(folder, "cd");
            Directory.CreateDirectory(cd);
            string dicomdir = Path.Combine(cd, "DICOMDIR");
            Assert.True(DicomDIR.CreateDicomDIR(files, dicomdir, cd, "TESTSET"));

            // dcmdump reads each record's offset; follow the root, next and lower offsets from it.
            string dump = Dcm.Run("dcmdump", "+L \"" + dicomdir + "\"");
            // Splitting at each Directory Record item header and skipping the text before the
            // first one leaves one string per record that starts with its record type. Each string
            // is keyed by the number after "offset=$".
            var records = Regex.Split(dump, @"\(fffe,e000\) na ""Directory Record"" ").Skip(1).ToDictionary(
                r => Regex.Match(r, @"offset=\$(\d+)").Groups[1].Value, r => r);
            // Captures the value text after the tag and two-letter VR, without its brackets, and
            // stops at a bracket or whitespace.
            string Value(string record, string tag) => Regex.Match(record, Regex.Escape(tag) + @" \w\w \[?([^\]\s]*)").Groups[1].Value;
            // Follows the next-record offsets (0004,1400) across one level until "0", checks each
            // record's type, and recurses through the lower-level offset (0004,1420). It returns
            // "key(children)" groups separated by spaces. An image's key is its referenced SOP
            // instance UID (0004,1511).
            string Walk(string offset, string type)
            {
                string result = "";
                for (; offset != "0"; offset = Value(records[offset], "(0004,1400)"))
                {
                    string r = records[offset];
                    Assert.StartsWith(type, r);
                    string lower = Value(r, "(0004,1420)");
                    string key = type == "PATIENT" ? Value(r, "(0010,0020)") : type == "STUDY" ? Value(r, "(0020,000d)")
                        : type == "SERIES" ? Value(r, "(0020,000e)") : Value(r, "(0004,1511)");
                    string child = type == "PATIENT" ? "STUDY" : type == "STUDY" ? "SERIES" : type == "SERIES" ? "IMAGE" : null;
                    result += key + (child == null ? "" : "(" + Walk(lower, child) + ")") + " ";
                }
                return result.Trim();
            }
            // The root's first-record offset (0004,1200) must point at the first record in the
            // dump.
            string first = Value(dump, "(0004,1200)");
            Assert.Equal(first, records.Keys.First());
            string tree = Walk(first, "PATIENT");
            Assert.Contains("PAT1(1.2.1(1.2.1.1(1.2.1.1.1) 1.2.1.2(1.2.1.2.1)))", tree);
            Assert.Contains("PAT2(1.2.2(1.2.2.1(1.2.2.1.1)))", tree);
            // The root's last-record offset (0004,1202) must point at the last PATIENT record.
            Assert.Equal(records.Where(r => r.Value.StartsWith("PATIENT")).Last().Key, Value(dump, "(0004,1202)"));
            string[] names = Directory.GetFileSystemEntries(Path.Combine(cd, "FILESET"), "*", SearchOption.AllDirectories);
            // Counts both folders and files under FILESET, and every name must fit the file ID
            // form of one to eight uppercase letters, digits or underscores.
            Assert.Equal(10, names.Length);
            Assert.All(names, n => Assert.Matches("^[A-Z0-9_]{1,8}$", Path.GetFileName(n)));

            // A new run into the same folder replaces the file set of the earlier one.
            File.Delete(dicomdir);
            Assert.True(DicomDIR.CreateDicomDIR(files.Take(1).ToArray(), dicomdir, cd, "TESTSET"));
            Assert.Equal(4, Directory.GetFileSystemEntries(Path.Combine(cd, "FILESET"), "*", SearchOption.AllDirectories).Length);
            // A run refused because that DICOMDIR is still there leaves its file set as it was.
            Assert.Throws<Exception>(() => DicomDIR.CreateDicomDIR(files, dicomdir, cd, "TESTSET"));
            Assert.Equal(4, Directory.GetFileSystemEntries(Path.Combine(cd, "FILESET"), "*", SearchOption.AllDirectories).Length);

            string other = Path.Combine(folder, "other");
            Directory.CreateDirectory(other);
            File.WriteAllText(Path.Combine(other, "DICOMDIR"), "");
            // Even an empty existing DICOMDIR is refused, also when the file set ID argument is
            // left out.
            Assert.Throws<Exception>(() => DicomDIR.CreateDicomDIR(files, Path.Combine(other, "DICOMDIR"), other));
        }

        [Fact]
        public void LoadDicomDIRGivesTheFileSet()
        {
            string[] files = {
                Image("a.dcm", "PAT1", "1.2.1", "1.2.1.1", "1.2.1.1.1"),
                Image("b.dcm", "PAT1", "1.2.1", "1.2.1.1", "1.2.1.1.2") };
            string cd = Path.Combine(folder, "cd");
            Directory.CreateDirectory(cd);
            DicomDIR.CreateDicomDIR(files, Path.Combine(cd, "DICOMDIR"), cd, "TESTSET");

            // Takes the folder, not the DICOMDIR path. A folder without a DICOMDIR throws
            // FileNotFoundException, as checked at the end.
            FileSet set = DicomDIR.LoadDicomDIR(cd);
            Assert.Equal("TESTSET", set.FileSetID);
            // Patients is not generic, so Cast and Single are needed, and Single also asserts that
            // there is exactly one patient.
            Patient patient = (Patient)set.Patients.Cast<object>().Single();
            Assert.Equal("PAT1", patient.PatientID);
            Study study = (Study)patient.Studies[0];
            Assert.Equal("1.2.1", study.StudyInstanceUID);
            Series series = (Series)study.Series[0];
            Assert.Equal("OT", series.Modality);
            Assert.Equal(2, series.Instances.Count);
            Instance instance = series.Instances.Cast<Instance>().Single(i => i.SopInstanceUID == "1.2.1.1.2");
            Assert.Equal("IMAGE", instance.DirectoryRecordType);
            Assert.Equal(UIDs.ExplicitVRLittleEndian, instance.TransferSyntaxUID);
            // FileNamePath must lead to the copied file in the file set, and its header must be
            // the matching instance.
            Assert.Equal("1.2.1.1.2", FFormat.LoadHeader(instance.FileNamePath).GetString(Tags.SOPInstanceUID));

            Assert.Throws<FileNotFoundException>(() => DicomDIR.LoadDicomDIR(folder));
        }
    }
}
