/*
 * xUnit tests of Compression and FFormat run on real DICOM files. Image writes dump2dcm text for a
 * 16x16 gradient through the Dcm helper, which keeps that text beside the file as name.txt. DCMTK
 * tools and ffmpeg then produce compressed inputs. Results are mostly checked in Dcm.Dump text or
 * by comparing bytes. Each test instance gets its own folder from Dcm.NewFolder, so files with the
 * same name in different tests do not collide.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using LansaNix;
using RenbeBex;
using RenbeBex.data;
using RenbeBex.util;
using Xunit;

namespace LansaNix.Tests
{
    public class CompressionTests
    {
        private readonly string folder = Dcm.NewFolder();

        /// <summary>
        /// A native image of 16x16 pixels (a gradient) per frame, written by dump2dcm.
        /// </summary>
        private string Image(string name, int bits, int samples, int frames = 1, string extra = "")
        {
            // Samples per image: mono16 with one frame has 16*16*1*1 = 256; the five-frame RGB
            // cine has 16*16*3*5 = 3840.
            int count = 16 * 16 * samples * frames;
            // 8-bit samples cycle through 0..250 as two hex digits. 16-bit ones step by 13 modulo
            // 4000 as four digits, e.g. i = 400 gives 5200 % 4000 = 1200, written 04b0. The values
            // are joined with backslashes.
            string pixels = string.Join("\\", Enumerable.Range(0, count).Select(i => bits == 8 ? (i % 251).ToString("x2") : (i * 13 % 4000).ToString("x4")));
            // Photometric interpretation follows samples (MONOCHROME2 or RGB, planar configuration
            // 0 only for RGB), and more than one frame adds a frame count. extra goes in ahead of
            // rows, high bit is bits - 1, and 8-bit pixels are written as OB, others as OW.
            return Dcm.Make(folder, name,
                "(0008,0016) UI =SecondaryCaptureImageStorage\n(0008,0018) UI [1.2.3." + bits + "." + samples + "]\n(0010,0010) PN [Doe^John]\n" +
                "(0028,0002) US " + samples + "\n(0028,0004) CS [" + (samples == 1 ? "MONOCHROME2" : "RGB") + "]\n" +
                (samples == 3 ? "(0028,0006) US 0\n" : "") + (frames > 1 ? "(0028,0008) IS [" + frames + "]\n" : "") + extra +
                "(0028,0010) US 16\n(0028,0011) US 16\n(0028,0100) US " + bits + "\n(0028,0101) US " + bits + "\n(0028,0102) US " + (bits - 1) + "\n(0028,0103) US 0\n" +
                "(7fe0,0010) " + (bits == 8 ? "OB " : "OW ") + pixels + "\n");
        }

        private string Out(string name) => Path.Combine(folder, name);

        private static LI_WINDOW_LEVEL WL(LI_PREDEFINED_WL sort, long center = 0, long width = 0)
            => new LI_WINDOW_LEVEL { SortOfWL = sort, Center = center, Width = width };

        [Fact]
        public void FN8DecompressesScalesAndWindowsTo8Bits()
        {
            string jpeg = Out("jpegll.dcm");
            Dcm.Run("dcmcjpeg", "\"" + Image("mono16.dcm", 16, 1) + "\" \"" + jpeg + "\"");

            // Proportion 0.5 halves the 16 rows to 8, and the output is explicit little endian
            // with 8 allocated bits.
            Compression.FN8(jpeg, Out("half.dcm"), new LI_NEW_SIZE { Proportion = 0.5f }, WL(LI_PREDEFINED_WL.LI_AUTOMATIC_WL), 0);
            string dump = Dcm.Dump(Out("half.dcm"));
            Assert.Contains("=LittleEndianExplicit", dump);
            Assert.Contains("(0028,0010) US 8", dump);
            Assert.Contains("(0028,0100) US 8", dump);

            // Only Rows is given here and only Columns in the next call; each check covers the
            // dimension that was set.
            Compression.FN8(jpeg, Out("rows.dcm"), new LI_NEW_SIZE { Rows = 4 }, WL(LI_PREDEFINED_WL.LI_CUSTOM_WL, 2000, 4000), 0);
            Assert.Contains("(0028,0010) US 4", Dcm.Dump(Out("rows.dcm")));
            Compression.FN8(jpeg, Out("cols.dcm"), new LI_NEW_SIZE { Columns = 32 }, WL(LI_PREDEFINED_WL.LI_NONE), 0);
            Assert.Contains("(0028,0011) US 32", Dcm.Dump(Out("cols.dcm")));
            Compression.FN8(jpeg, Out("orig.dcm"), WL(LI_PREDEFINED_WL.LI_ORIGINAL_WL), 0);
            Assert.Contains("(0028,0100) US 8", Dcm.Dump(Out("orig.dcm")));
        }

        [Fact]
        public void FN8RefusesUnknownTransferSyntaxAndWindowAndCopiesNonImages()
        {
            Dataset ds = new Dataset();
            // A header with only rows, columns and a file meta transfer syntax; FN8 and FN12 are
            // expected to fail on it with different exception types.
            ds.FileMetaInfo = DcmObjectFactory.Instance.NewFileMetaInfo("1.2.3", "1.2.3.4", "1.2.840.10008.1.2.4.90");
            ds.PutUS(Tags.Rows, 16);
            ds.PutUS(Tags.Columns, 16);
            using (Stream s = File.Create(Out("j2k.dcm")))
                ds.WriteFile(s, DcmDecodeParam.ValueOf(UIDs.ExplicitVRLittleEndian));
            Assert.Throws<InvalidOperationException>(() => Compression.FN8(Out("j2k.dcm"), Out("x.dcm"), WL(LI_PREDEFINED_WL.LI_NONE), 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => Compression.FN12(Out("j2k.dcm"), Out("x.dcm"), 0));

            // The window kind is cast from 99, and FN8 must reject it with
            // ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => Compression.FN8(Image("mono16.dcm", 16, 1), Out("x.dcm"), WL((LI_PREDEFINED_WL)99), 0));

            string doc = Dcm.Make(folder, "doc.dcm", "(0008,0016) UI =EncapsulatedPDFStorage\n(0008,0018) UI [1.2.3.9]\n");
            Compression.FN8(doc, Out("copy.dcm"), WL(LI_PREDEFINED_WL.LI_NONE), 0);
            // A file with no pixel data must be copied byte for byte rather than converted.
            Assert.Equal(File.ReadAllBytes(doc), File.ReadAllBytes(Out("copy.dcm")));
        }

        [Fact]
        public void FN12DecompressesKeepingBitDepth()
        {
            string rle = Out("rle.dcm");
            // dcmcrle encodes the 16-bit image as RLE; FN12 must decode it to explicit little
            // endian and keep 16 allocated bits.
            Dcm.Run("dcmcrle", "\"" + Image("mono16.dcm", 16, 1) + "\" \"" + rle + "\"");
            Compression.FN12(rle, Out("raw.dcm"), 0);
            string dump = Dcm.Dump(Out("raw.dcm"));
            Assert.Contains("=LittleEndianExplicit", dump);
            Assert.Contains("(0028,0100) US 16", dump);
        }

        [Fact]
        public void FJ8WritesAScaledJpegImage()
        {
            string mono = Image("mono16.dcm", 16, 1);
            // Only Columns is given, 8 of 16, yet the JPEG is 8 by 8, so the rows are scaled in
            // proportion.
            Compression.FJ8(mono, Out("image.jpg"), new LI_NEW_SIZE { Columns = 8 }, 90, WL(LI_PREDEFINED_WL.LI_AUTOMATIC_WL), false, 0);
            using (Bitmap jpg = new Bitmap(Out("image.jpg")))
            {
                Assert.Equal(8, jpg.Width);
                Assert.Equal(8, jpg.Height);
            }
            Assert.Throws<ArgumentOutOfRangeException>(() => Compression.FJ8(mono, Out("x.jpg"), new LI_NEW_SIZE(), 0, WL(LI_PREDEFINED_WL.LI_NONE), false, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => Compression.FJ8(mono, Out("x.jpg"), new LI_NEW_SIZE(), 101, WL(LI_PREDEFINED_WL.LI_NONE), false, 0));
        }

        [Fact]
        public void FJ12AndRLECompressAndVerify()
        {
            string mono = Image("mono16.dcm", 16, 1);
            // Quality 0 gives JPEG lossless, and the derivation description names the library
            // version and dcmcjpeg.
            Compression.FJ12(mono, Out("lossless.dcm"), new LI_NEW_SIZE(), 0, 0);
            string dump = Dcm.Dump(Out("lossless.dcm"));
            Assert.Contains("=JPEGLossless", dump);
            Assert.Contains("(0008,2111) ST [LansaNix 1.0.0.0 - dcmcjpeg", dump);
            Assert.True(Compression.CheckLosslessCompression(mono, Out("lossless.dcm")));

            Compression.FJ12(mono, Out("lossy.dcm"), new LI_NEW_SIZE(), 50, 0);
            Assert.Contains("=JPEGExtended", Dcm.Dump(Out("lossy.dcm")));

            Compression.FJ12(Out("lossy.dcm"), Out("again.dcm"), new LI_NEW_SIZE(), 0, 0);
            // Recompressing a file that is already lossy must leave its bytes unchanged.
            Assert.Equal(File.ReadAllBytes(Out("lossy.dcm")), File.ReadAllBytes(Out("again.dcm")));

            Compression.RLE(Image("rgb.dcm", 8, 3), Out("rle.dcm"), new LI_NEW_SIZE(), 0);
            Assert.Contains("=RLELossless", Dcm.Dump(Out("rle.dcm")));
        }

        [Fact]
        public void ChecksTellCompressionStructureAndUse()
        {
            string mono = Image("mono16.dcm", 16, 1);
            // The second sample changes from 000d (13) to 0005. That pattern occurs only at the
            // start, because 13i % 4000 is 0 only for i = 0 among 256 samples. So the images
            // differ in one value, and the lossless check must catch it.
            string other = Dcm.Make(folder, "other.dcm", File.ReadAllText(Path.Combine(folder, "mono16.dcm.txt")).Replace("0000\\000d", "0005\\000d"));
            Assert.False(Compression.CheckLosslessCompression(mono, other));

            string jpeg = Out("jpeg.dcm");
            // +eb makes dcmcjpeg write JPEG baseline, a lossy syntax, from the 8-bit image.
            Dcm.Run("dcmcjpeg", "+eb \"" + Image("mono8.dcm", 8, 1) + "\" \"" + jpeg + "\"");
            Dataset plain = FFormat.LoadHeader(mono), compressed = FFormat.LoadHeader(jpeg);
            Assert.True(Compression.CheckImageIntoInstance(plain));
            Assert.False(Compression.CheckImageIntoInstance(new Dataset()));
            Assert.False(Compression.CheckAlreadyCompressedImage(mono));
            Assert.True(Compression.CheckAlreadyCompressedImage(jpeg));
            Assert.False(Compression.CheckAlreadyCompressedImage(plain));
            // The check takes a header alone or a header with its path; the uncompressed header
            // must give false and the baseline one true.
            Assert.True(Compression.CheckAlreadyCompressedImage(compressed, jpeg));
            Assert.Equal(Compression.UNCOMPRESS, Compression.checkImageDataStructure(mono));
            Assert.Equal(Compression.LOSSY_COMPRESSION, Compression.checkImageDataStructure(jpeg));
            // Without +eb, dcmcjpeg writes lossless JPEG, which must be classified as
            // LOSSLESS_COMPRESSION.
            Dcm.Run("dcmcjpeg", "\"" + mono + "\" \"" + Out("jpegll.dcm") + "\"");
            Assert.Equal(Compression.LOSSLESS_COMPRESSION, Compression.checkImageDataStructure(FFormat.LoadHeader(Out("jpegll.dcm"))));

            // FileShare.None makes any other open fail while the stream is held, so the file
            // counts as in use; after the using block it must not.
            using (File.Open(mono, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.True(Compression.CheckIfFileIsBeingUsed(mono));
            Assert.False(Compression.CheckIfFileIsBeingUsed(mono));
        }

        [Fact]
        public void MPEGEncodesFramesIntoDicomOrPlainMpeg2()
        {
            // Five 8-bit RGB frames with frame time 40 ms and a frame increment pointer to it; the
            // expected cine rate of 25 is 1000 / 40.
            string cine = Image("cine.dcm", 8, 3, 5, "(0018,1063) DS [40]\n(0028,0009) AT (0018,1063)\n");
            Compression.MPEG(cine, Out("cine-mpeg.dcm"), true);
            string dump = Dcm.Dump(Out("cine-mpeg.dcm"));
            Assert.Contains("=MPEG2MainProfile@MainLevel", dump);
            Assert.Contains("(0028,0004) CS [YBR_PARTIAL_420]", dump);
            Assert.Contains("(0018,0040) US 25", dump);
            Assert.Matches(EmptyOffsetTable, dump);

            string[] mpegs = FFormat.Dcm2Mpeg(new FileInfo(Out("cine-mpeg.dcm")), Out("mpg"));
            Assert.Single(mpegs);
            // Five frames make an odd-sized MPEG stream, which the fragment pads to an even length.
            Assert.Equal(0, new FileInfo(mpegs[0]).Length % 2);
            // 00 00 01 B3 is the MPEG-2 sequence header start code, so the extracted file begins
            // as a raw MPEG stream.
            Assert.Equal(new byte[] { 0, 0, 1, 0xB3 }, File.ReadAllBytes(mpegs[0]).Take(4).ToArray());
            // The uncompressed cine file holds no MPEG stream, so Dcm2Mpeg must throw.
            Assert.Throws<Exception>(() => FFormat.Dcm2Mpeg(new FileInfo(cine), Out("mpg")));

            Compression.MPEG(cine, Out("cine.mpg"), false);
            Assert.Equal(new byte[] { 0, 0, 1, 0xB3 }, File.ReadAllBytes(Out("cine.mpg")).Take(4).ToArray());

            // Two frames with no frame time or increment pointer: MPEG must throw when the file
            // gives no frame timing.
            Assert.Throws<Exception>(() => Compression.MPEG(Image("nopointer.dcm", 8, 3, 2), Out("x.dcm"), true));

            // JPEG Baseline frames go to ffmpeg as JPEG files, one frame a file, so no frame is lost.
            Dcm.Run("dcmcjpeg", "+eb \"" + cine + "\" \"" + Out("cine-jpeg.dcm") + "\"");
            Compression.MPEG(Out("cine-jpeg.dcm"), Out("jpeg-mpeg.dcm"), true);
            Assert.Contains("=MPEG2MainProfile@MainLevel", Dcm.Dump(Out("jpeg-mpeg.dcm")));
            string jpegMpeg = FFormat.Dcm2Mpeg(new FileInfo(Out("jpeg-mpeg.dcm")), Out("jpeg-mpg")).Single();
            // ffprobe counts the frames it decodes; all five must be there.
            Assert.Equal("5", Dcm.Run("ffprobe", "-v 0 -count_frames -show_entries stream=nb_read_frames -of default=nw=1:nk=1 \"" + jpegMpeg + "\"").Trim());
        }

        /// <summary>
        /// Encapsulated pixel data whose first item, the Basic Offset Table, is empty.
        /// </summary>
        private const string EmptyOffsetTable = @"PixelData\s+\(fffe,e000\) pi \(no value available\) +#\s+0, 1 Item";

        [Fact]
        public void DicomizeVideoStoresAnMpeg2File()
        {
            string video = Out("clip.avi");
            // ffmpeg renders one second of its 64x48 test pattern at 5 frames per second, five
            // frames in all.
            Dcm.Run("ffmpeg", "-v 0 -f lavfi -i testsrc=size=64x48:rate=5 -t 1 \"" + video + "\"");
            Dataset attrs = new Dataset();
            attrs.PutUI(Tags.SOPInstanceUID, "1.2.3.55");
            attrs.PutIS(Tags.NumberOfFrames, 5);
            // The supplied instance UID must be kept. The rest is filled in: frame time 40, the
            // Secondary Capture SOP class in both file meta and data set, and a frame increment
            // pointer to frame time.
            FFormat.DicomizeVideo(video, Out("clip.dcm"), attrs);
            string dump = Dcm.Dump(Out("clip.dcm"));
            Assert.Contains("=MPEG2MainProfile@MainLevel", dump);
            Assert.Contains("(0008,0018) UI [1.2.3.55]", dump);
            Assert.Contains("(0018,1063) DS [40]", dump);
            Assert.Contains("(0002,0002) UI =SecondaryCaptureImageStorage", dump);
            Assert.Contains("(0008,0016) UI =SecondaryCaptureImageStorage", dump);
            Assert.Contains("(0028,0009) AT (0018,1063)", dump);
            Assert.Matches(EmptyOffsetTable, dump);
        }
    }
}
