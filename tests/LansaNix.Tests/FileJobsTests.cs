/*
 * Tests the FFormat file jobs: reading headers in each transfer syntax, rewriting attributes in
 * place, replacing attributes from a table, comparing two files, and wrapping images, PDF and CDA
 * documents in DICOM. Inputs are built with dump2dcm or img2dcm through Dcm, or drawn with
 * System.Drawing and saved as JPEG. Results are checked mostly through dcmdump's text, so the
 * assertions match its formatting.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using RenbeBex;
using RenbeBex.data;
using Xunit;

namespace LansaNix.Tests
{
    public class FileJobsTests
    {
        /// <summary>
        /// A tag as a long holds the group in the high 16 bits and the element in the low 16, here
        /// (0010,0010).
        /// </summary>
        private const long PatientName = 0x00100010L;
        private readonly string folder = Dcm.NewFolder();

        [Theory]
        [InlineData("+te", UIDs.ExplicitVRLittleEndian)]
        [InlineData("+ti", UIDs.ImplicitVRLittleEndian)]
        [InlineData("+tb", UIDs.ExplicitVRBigEndian)]
        [InlineData("+td", UIDs.DeflatedExplicitVRLittleEndian)]
        public void LoadHeaderReadsEveryTransferSyntaxUpToPixelData(string option, string ts)
        {
            // The dump2dcm option chooses the transfer syntax the header must report. Dcm.Image16
            // has four 16-bit pixels followed by a private element.
            string file = Dcm.Make(folder, "image.dcm", Dcm.Image16, option + " -e");
            // The path overload stops before pixel data, so the elements in front of it, including
            // the sequence item, are present and PixelData is not.
            Dataset ds = FFormat.LoadHeader(file);
            Assert.Equal(ts, ds.FileMetaInfo.TransferSyntaxUID);
            Assert.Equal("Doe^John", ds.GetString(PatientName));
            Assert.Equal(16, ds.GetInteger(Tags.BitsAllocated));
            Assert.Equal("1.2.3.4", ds.GetItem(0x00081140L).GetString(0x00081155L));
            Assert.False(ds.Contains(Tags.PixelData));

            using (Stream ins = new BufferedStream(File.OpenRead(file)))
            {
                // The stream overload leaves the parser at the PixelData element header, so the
                // next 8 bytes of parser.InputStream are the pixel values.
                FFormat.LoadHeader(ins, out ds, out DcmParser parser);
                Assert.Equal(Tags.PixelData, parser.ReadTag);
                // Four OW words of 2 bytes each give the length 8.
                Assert.Equal(8, parser.ReadLength);
                byte[] pixels = new byte[8];
                parser.InputStream.Read(pixels, 0, 8);
                // Big endian (+tb) stores 0x0001 as 00 01 and the little endian syntaxes store it
                // as 01 00. For deflated (+td), the little endian bytes show that InputStream
                // gives inflated data.
                Assert.Equal(option == "+tb" ? new byte[] { 0, 1, 0, 2, 0, 3, 0, 4 } : new byte[] { 1, 0, 2, 0, 3, 0, 4, 0 }, pixels);
            }
            Assert.Equal("Doe^John", FFormat.LoadHeader(new FileInfo(file)).GetString(PatientName));
        }

        [Fact]
        public void LoadHeaderRefusesMissingAndNonDicomFiles()
        {
            // Both overloads report a missing file the same way. A readable file with no DICOM
            // structure gives FormatException instead.
            Assert.Throws<FileNotFoundException>(() => FFormat.LoadHeader(Path.Combine(folder, "none.dcm")));
            Assert.Throws<FileNotFoundException>(() => FFormat.LoadHeader(new FileInfo(Path.Combine(folder, "none.dcm"))));
            string text = Path.Combine(folder, "text.txt");
            File.WriteAllText(text, "This is not a DICOM file, only some words of text.");
            Assert.Throws<FormatException>(() => FFormat.LoadHeader(text));
        }

        [Fact]
        public void ModifyRewritesAttributesAndKeepsNativePixelDataAndTrailingAttributes()
        {
            // In Image16, an element follows the native pixel data, so Modify must copy what comes
            // after PixelData and not stop there.
            string file = Dcm.Make(folder, "image.dcm", Dcm.Image16);
            Dataset changes = new Dataset();
            changes.PutPN(PatientName, "Roe^Jane");
            changes.PutLO(0x00100020L, "PID-7");
            // The file is rewritten in place. PatientName is replaced, and PatientID, which
            // Image16 lacks, is added.
            FFormat.Modify(file, changes);

            string dump = Dcm.Dump(file);
            Assert.Contains("(0010,0010) PN [Roe^Jane]", dump);
            Assert.Contains("(0010,0020) LO [PID-7]", dump);
            Assert.Contains("(0008,1155) UI [1.2.3.4]", dump);
            Assert.Contains("(7fe0,0010) OW 0001\\0002\\0003\\0004", dump);
            Assert.Contains("(7fe1,0010) LO [TRAILING]", dump);
        }

        [Fact]
        public void ModifyKeepsEncapsulatedPixelData()
        {
            string jpeg = Path.Combine(folder, "image.jpg");
            // A 16x8 bitmap saved as JPEG, which img2dcm wraps as encapsulated JPEG Baseline pixel
            // data.
            using (Bitmap bmp = new Bitmap(16, 8))
            {
                bmp.SetPixel(3, 4, Color.Red);
                bmp.Save(jpeg, ImageFormat.Jpeg);
            }
            string file = Path.Combine(folder, "jpeg.dcm");
            Dcm.Run("img2dcm", "\"" + jpeg + "\" \"" + file + "\"");
            string before = Dcm.Dump(file);
            Dataset changes = new Dataset();
            changes.PutPN(PatientName, "Roe^Jane");
            FFormat.Modify(file, changes);

            string dump = Dcm.Dump(file);
            Assert.Contains("(0010,0010) PN [Roe^Jane]", dump);
            Assert.Contains("JPEGBaseline", dump);
            // Takes the dump from the PixelData tag to the end. Equal text before and after Modify
            // shows that the fragments were copied unchanged.
            string Fragments(string d) => d.Substring(d.IndexOf("(7fe0,0010)", StringComparison.Ordinal));
            Assert.Equal(Fragments(before), Fragments(dump));
        }

        [Fact]
        public void ReplacePutsEachRowWithItsVR()
        {
            Dataset ds = new Dataset();
            ds.PutPN(PatientName, "Doe^John");
            ds.PutUS(Tags.Rows, 2);
            // Each row is tag, VR and value. The empty VR in the Rows row keeps the existing US
            // element and parses "512". The Modality row adds an element that was missing.
            FFormat.Replace(ds, new string[,] { { "(0010,0010)", "PN", "Roe^Jane" }, { "(0028,0010)", "", "512" }, { "(0008,0060)", "CS", "MR" } });
            Assert.Equal("Roe^Jane", ds.GetString(PatientName));
            Assert.Equal(VRs.US, ds.Get(Tags.Rows).vr());
            Assert.Equal(512, ds.GetInteger(Tags.Rows));
            Assert.Equal("MR", ds.GetString(Tags.Modality));
            // A null dataset is refused even with an empty table of three columns.
            Assert.Throws<ArgumentNullException>(() => FFormat.Replace(null, new string[0, 3]));
        }

        [Fact]
        public void CompareFilesReportsHeaderAndPixelDifferences()
        {
            // File a adds a PatientID found only in it and a window of 100/200. File b changes the
            // name, shifts each pixel up by 2 (1..4 becomes 3..6), and adds the same window plus a
            // rescale intercept of 0.
            string a = Dcm.Make(folder, "a.dcm", Dcm.Image16.Replace("(0010,0010) PN [Doe^John]\n", "(0010,0010) PN [Doe^John]\n(0010,0020) LO [ONLY-A]\n(0028,1050) DS [100]\n(0028,1051) DS [200]\n"));
            string b = Dcm.Make(folder, "b.dcm", Dcm.Image16.Replace("Doe^John", "Roe^Jane").Replace("0001\\0002\\0003\\0004", "0003\\0004\\0005\\0006")
                .Replace("(0028,0002) US 1\n", "(0028,0002) US 1\n(0028,1050) DS [100]\n(0028,1051) DS [200]\n(0028,1052) DS [0]\n"));

            DSDifference d = FFormat.CompareFiles(a, b);
            // The element's ToString begins with its tag text, which is 11 characters long.
            Assert.Equal("(0010,0020)", ((DcmElement)d.AminusB.Get(0x00100020L)).ToString().Substring(0, 11));
            Assert.True(d.BminusA.Contains(Tags.RescaleIntercept));
            Assert.Equal("Roe^Jane", d.BdiffersA.GetString(PatientName));
            // The stored values differ by |1-3|, |2-4|, |3-5| and |4-6|, each 2, so the mean is 2.
            // An intercept of 0 leaves the modality LUT values 2 apart as well.
            Assert.Equal(2.0, d.RestSV);
            Assert.Equal(2.0, d.RestMV);
            string report = d.ToString();
            Assert.Contains("DIFFERENCES FOUND - SEE DETAILS", report);
            Assert.Contains("Attributes in FILE 1 ONLY (1)", report);
            Assert.Contains("(0010,0020) PatientID [ONLY-A]", report);
            Assert.Contains("In FILE 2 value is [Roe^Jane]", report);
            Assert.Contains("Stored Values (SV) have differences (Mean absolute difference: 2)", report);
            Assert.Contains("Modality LUT Values (MV) have differences (Mean absolute difference: 2)", report);
            Assert.Contains("VOI LUT Values (VV)", report);
            // The other way round the differences are as large.
            DSDifference back = FFormat.CompareFiles(b, a);
            Assert.Equal(2.0, back.RestMV);
            Assert.Equal(d.RestVV, back.RestVV);
            Assert.Contains("Modality LUT Values (MV) have differences (Mean absolute difference: 2)", back.ToString());

            Assert.Contains("NO DIFFERENCES FOUND", FFormat.CompareFiles(a, a).ToString());
            // With one window against two no window values are compared.
            DSDifference twoWindows = FFormat.CompareFiles(a, Dcm.Make(folder, "c.dcm", Dcm.Image16.Replace("(0028,0002) US 1\n", "(0028,0002) US 1\n(0028,1050) DS [100\\300]\n(0028,1051) DS [200\\400]\n")));
            Assert.Empty(twoWindows.RestVV);
            Assert.Equal(0.0, twoWindows.RestSV);
        }

        [Fact]
        public void DicomizeImageWritesAnRgbSecondaryCapture()
        {
            string jpeg = Path.Combine(folder, "photo.jpg");
            // A white 5x3 image. After lossy JPEG the pixels are near 255 rather than exactly 255,
            // hence the check above 240.
            using (Bitmap bmp = new Bitmap(5, 3))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.White);
                bmp.Save(jpeg, ImageFormat.Jpeg);
            }
            Dataset attrs = new Dataset();
            attrs.PutUI(Tags.SOPInstanceUID, "1.2.3.99");
            attrs.PutPN(PatientName, "Doe^John");
            string dcm = Path.Combine(folder, "photo.dcm");
            // The output must be an implicit VR little endian RGB Secondary Capture with 3 rows
            // and 5 columns, carrying the given SOP instance UID and name.
            FFormat.DicomizeImage(jpeg, dcm, attrs);

            string dump = Dcm.Dump(dcm);
            Assert.Contains("(0002,0010) UI =LittleEndianImplicit", dump);
            Assert.Contains("(0008,0016) UI =SecondaryCaptureImageStorage", dump);
            Assert.Contains("(0008,0018) UI [1.2.3.99]", dump);
            Assert.Contains("(0028,0004) CS [RGB]", dump);
            Assert.Contains("(0028,0010) US 3", dump);
            Assert.Contains("(0028,0011) US 5", dump);
            // 5x3 RGB gives 45 bytes, padded to an even length.
            Assert.Contains("#  46, 1 PixelData", dump);
            using (Stream ins = new BufferedStream(File.OpenRead(dcm)))
            {
                FFormat.LoadHeader(ins, out Dataset ds, out DcmParser parser);
                // The first byte after the PixelData header is the first pixel's red sample.
                Assert.True(parser.InputStream.ReadByte() > 240);
            }
        }

        [Fact]
        public void DicomizePdfAndCdaEncapsulateTheDocument()
        {
            string pdf = Path.Combine(folder, "doc.pdf");
            // The 13 bytes of this text become the encapsulated document, padded with 00 to an
            // even 14, as the OB line below shows.
            File.WriteAllText(pdf, "%PDF-1.4 odd!");
            Dataset attrs = new Dataset();
            attrs.PutUI(Tags.SOPInstanceUID, "1.2.3.100");
            string dcm = Path.Combine(folder, "doc.dcm");
            Assert.True(FFormat.DicomizePdf(pdf, dcm, attrs, out string error));
            // On success the error output holds the destination path rather than null.
            Assert.Equal(dcm, error);
            string dump = Dcm.Dump(dcm);
            Assert.Contains("=EncapsulatedPDFStorage", dump);
            Assert.Contains("(0042,0011) OB 25\\50\\44\\46\\2d\\31\\2e\\34\\20\\6f\\64\\64\\21\\00", dump);
            Assert.Contains("(0042,0012) LO [application/pdf]", dump);

            string cda = Path.Combine(folder, "doc.xml");
            File.WriteAllText(cda, "<ClinicalDocument/>");
            // The CDA wrapper writes the MIME type text/XML.
            Assert.True(FFormat.DicomizeCda(cda, Path.Combine(folder, "cda.dcm"), attrs, out error));
            Assert.Contains("(0042,0012) LO [text/XML]", Dcm.Dump(Path.Combine(folder, "cda.dcm")));

            // Each refusal returns false with its own message: missing source, empty destination,
            // or null attributes.
            Assert.False(FFormat.DicomizePdf(Path.Combine(folder, "none.pdf"), dcm, attrs, out error));
            Assert.Equal("Can't find document to be encapsulated!!!", error);
            Assert.False(FFormat.DicomizePdf(pdf, "", attrs, out error));
            Assert.Equal("Can't find dicomization destination!!!", error);
            Assert.False(FFormat.DicomizeCda(cda, dcm, null, out error));
            Assert.Equal("No dataset with valid attributes", error);
        }

        [Fact]
        public void CreatePresentationStateFileWritesExplicitVRInANewFolder()
        {
            Dataset attrs = new Dataset();
            attrs.PutUI(Tags.SOPInstanceUID, "1.2.3.101");
            string file = Path.Combine(folder, "new", "ps.dcm");
            // The "new" folder does not exist yet, so the call must create it. A successful call
            // leaves error null.
            Assert.True(FFormat.CreatePresentationStateFile(file, "1.2.840.10008.5.1.4.1.1.11.1", attrs, out string error));
            Assert.Null(error);
            string dump = Dcm.Dump(file);
            Assert.Contains("(0002,0010) UI =LittleEndianExplicit", dump);
            Assert.Contains("(0008,0060) CS [PR]", dump);
            Assert.Contains("(0008,0018) UI [1.2.3.101]", dump);
        }
    }
}
