#define DEBUG

using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using RenbeBex.data;
using RenbeBex.scu;
using System.Drawing;


namespace RenbeBex
{
	public sealed class FFormat
	{	
		private static string FFMPEG  = "."+ Path.DirectorySeparatorChar + "ffmpeg" + Path.DirectorySeparatorChar + "ffmpeg";
		
		private static string PDF2DCM  = "."+ Path.DirectorySeparatorChar + "dcmtk" + Path.DirectorySeparatorChar + "pdf2dcm";
	

		private FFormat() { }
		
		private static ushort ReadUInt16(byte[] buffer) {
		
			// Combines two bytes as little-endian: buffer {0x34, 0x12} gives 0x1234. Only the
			// first two bytes are read, so the buffer must hold at least two.
			ushort u = buffer[1]; u = (ushort)(u << 8);
			u += buffer[0];
			return u;
		}

		/// <summary>
		/// Copies exactly attributeLength bytes from ins to outs, in chunks of up to 128 KiB. A
		/// single short read throws instead of retrying, so a stream that returns partial chunks
		/// before its end is treated as truncated. A length of zero or less copies nothing.
		/// </summary>
		private static void Copy(Stream ins, Stream outs, int attributeLength) {
		
			const int BUFFER_SIZE = 128*1024;
			byte[] buffer = new byte[BUFFER_SIZE];
			int length = attributeLength;
			while (length > 0) {
				int copylen = Math.Min(BUFFER_SIZE, length);
				int read = ins.Read(buffer, 0, copylen);
				if (read < copylen)
					throw new FileDataSourceException("Stream shorter than expected");
				outs.Write(buffer, 0, copylen);
				length -= copylen;
			}
		}
		// Returns the difference of a pair of files
		// Leaving SV MV parameters = Restriced means that the value provided is
		// the difference between avg(mdI) of the original file vs avg(mdI) of the
		// modified one
		public static DSDifference CompareFiles(string file1, string file2) {

			Dataset ds1 = LoadHeader(file1);
			Dataset ds2 = LoadHeader(file2);
			FileStream fs1 = new FileStream(file1, FileMode.Open, FileAccess.Read);
			FileStream fs2 = new FileStream(file2, FileMode.Open, FileAccess.Read);
			Stream ins1 = null, ins2 = null;
			DSDifference dsDif = new DSDifference();
			try {
				ins1 = new BufferedStream(fs1);
				ins2 = new BufferedStream(fs2);
				DcmParser parser1 = null, parser2 = null;
				// The headers are parsed again from the open streams so the parsers stay
				// positioned at the start of the pixel values. The datasets loaded above are
				// replaced here.
				LoadHeader(ins1, out ds1, out parser1);
				LoadHeader(ins2, out ds2, out parser2);
				string sopInstanceUid1 = ds1.GetString(Tags.SOPInstanceUID);
				string sopInstanceUid2 = ds2.GetString(Tags.SOPInstanceUID);

				float[] windowCenters1 = null, windowCenters2 = null, windowWidths1 = null, windowWidths2 = null;
				bool lut1 = false, lut2 = false;
				int[] values1 = null, values2 = null;

				bool firstT = true;
	 
				// The parser stops at Pixel Data. Only when the first file reaches that tag are
				// the averages computed; otherwise RestSV, RestMV and RestVV keep their defaults.
				// The second file is assumed to be positioned at its own Pixel Data as well.
				if (parser1.ReadTag == Tags.PixelData) {

					int BUFFER_SIZE = 2;
					byte[] buf1 = new byte[BUFFER_SIZE], buf2 = new byte[BUFFER_SIZE];

					int pixLen = parser1.ReadLength;
					float rescaleIntercept1 = float.Parse(
						ds1.GetString(Tags.RescaleIntercept, "0"), CultureInfo.InvariantCulture);
					float rescaleSlope1 = float.Parse(
						ds1.GetString(Tags.RescaleSlope, "1"), CultureInfo.InvariantCulture);

					float rescaleIntercept2 = float.Parse(
						ds2.GetString(Tags.RescaleIntercept, "0"), CultureInfo.InvariantCulture);
					float rescaleSlope2 = float.Parse(
						ds2.GetString(Tags.RescaleSlope, "1"), CultureInfo.InvariantCulture);
						
						
					// Load the SLOPE and INTERCEPT attributes of the LUTs and get
					// also the Restricted ones	

					if (ds1.GetString(Tags.WindowCenter) != null) {
						int vm = ds1.Get(Tags.WindowCenter).vm();
						windowCenters1 = new float[vm];
						windowWidths1 = new float[vm];
						// Every window center needs a matching window width, because the width at
						// index i is parsed alongside the center at index i.
						Debug.Assert(vm == ds1.Get(Tags.WindowWidth).vm());

						for (int i = 0; i < vm; i++) {
							windowCenters1[i] = float.Parse(
								ds1.GetString(Tags.WindowCenter, i),
								CultureInfo.InvariantCulture);
							windowWidths1[i] = float.Parse(
								ds1.GetString(Tags.WindowWidth, i),
								CultureInfo.InvariantCulture);
						}
						lut1 = true;
					}

					if (ds2.GetString(Tags.WindowCenter) != null) {
						int vm = ds2.Get(Tags.WindowCenter).vm();
						windowCenters2 = new float[vm];
						windowWidths2 = new float[vm];
						Debug.Assert(vm == ds2.Get(Tags.WindowWidth).vm());

						for (int i = 0; i < vm; i++) {
							windowCenters2[i] = float.Parse(
								ds2.GetString(Tags.WindowCenter, i),
								CultureInfo.InvariantCulture);
							windowWidths2[i] = float.Parse(
								ds2.GetString(Tags.WindowWidth, i),
								CultureInfo.InvariantCulture);

						}
						lut2 = true;
					}

					double sumSV = 0d, sumMV = 0d;
					double[] sumVV = new double[0]; // Sum for the VVs

					while (pixLen > 0) {

						// Pixels are read as 16-bit little-endian words, two bytes per step, so
						// both files are assumed to store 16-bit samples in the same layout.
						// Reading stops at the first file's pixel length; extra pixel data in the
						// second file is never compared.
						int copylen = Math.Min(BUFFER_SIZE, pixLen);

						// Test has been developed in order to prove that if any of the
						// files finishes, we have achieved the end of the compare process
						int read1 = ins1.Read(buf1, 0, copylen);
						int read2 = ins2.Read(buf2, 0, copylen);
						if (read1 < copylen)
							throw new FileDataSourceException(string.Format("Stream shorter than expected in <{0}>", file1));
						if (read2 < copylen)
							throw new FileDataSourceException(string.Format("Stream shorter than expected in <{0}>", file2));

						int value1 = ReadUInt16(buf1), value2 = ReadUInt16(buf2);
						// SV is the mean absolute difference of the raw stored values. For
						// example, raw values 100 and 103 add 3.
						sumSV += Math.Abs(value2 - value1);

						// Get the modified value from each one
						int modified1 = (int)(rescaleSlope1 * value1 + rescaleIntercept1);
						int modified2 = (int)(rescaleSlope2 * value2 + rescaleIntercept2);

						// Sum of the absolute differences of the modified values (more precise)
						sumMV += Math.Abs(modified2 - modified1);

						if (lut1) { // Load the values using the slope and intercept (in this case we have
									// more than one attribute thanks to lut1 flag
							int vm = ds1.Get(Tags.WindowCenter).vm();
							values1 = new int[vm];
							for (int i = 0; i < vm; i++) {
								// Maps the rescaled value into a 0..256 range per window: 256 /
								// width * (value - center + width / 2). With center 40, width 400
								// and value 40, the result is 128. A window width of 0 divides by
								// zero, and the float-to-int conversion then gives an undefined
								// value.
								values1[i] = (int)(256f / (windowWidths1[i]) *
									(modified1 - windowCenters1[i] + (windowWidths1[i] / 2f)));
							}
						} else { // Single lut, no need to deal with several attributes

							values1 = new int[1];
							values1[0] = modified1;
						}

						if (lut2) {	// Same for the second LUT

							int vm = ds2.Get(Tags.WindowCenter).vm();
							values2 = new int[vm];

							for (int i = 0; i < vm; i++) {
								values2[i] = (int)(256f / (windowWidths2[i]) *
									(modified2 - windowCenters2[i] + (windowWidths2[i] / 2f)));
							}
						} else {
							values2 = new int[1];
							values2[0] = modified2;
						}

						// Compare the resulting values only if they're equal in length
						// (normally there isn't any difference)
						if (values1.Length == values2.Length) {

							// The sum array is sized from the first pixel whose window counts
							// match. If the counts never match, it stays empty and no window
							// values are reported.
							if (firstT) {
								sumVV = new double[values1.Length];
								firstT = false;
							}

							for (int i = 0; i < values1.Length; i++) {
								sumVV[i] += Math.Abs(values2[i] - values1[i]);
							}
						}
						pixLen -= copylen;
					}

					// The sums are divided by the number of 16-bit samples, for example 524288
					// bytes gives 262144 samples. The divisor is integer division, so an odd byte
					// count drops the last byte, and a length below 2 divides by zero.
					sumSV /= (parser1.ReadLength / 2);
					sumMV /= (parser1.ReadLength / 2);


					for (int i = 0; i < sumVV.Length; i++) {
						sumVV[i] = sumVV[i] / (parser1.ReadLength / 2);
					}

					dsDif.RestSV = sumSV;
					dsDif.RestMV = sumMV;
					dsDif.RestVV = new double[sumVV.Length];

					for (int i = 0; i < sumVV.Length; i++) {
						dsDif.RestVV[i] = sumVV[i];
					}

				}


				// The sets of attributes which are different are stored into
				// a DSets object, so it can be read by the application in order
				// to accomplish with the inheritance rules

				// The header difference is computed whether or not pixel data was compared. A null
				// result leaves the four difference sets unset.
				DSets differences = ds1.CompareTo(ds2);

				if (differences != null) {
					dsDif.AminusB = differences.AminusB;
					dsDif.BminusA = differences.BminusA;
					dsDif.AdiffersB = differences.AdiffersB;
					dsDif.BdiffersA = differences.BdiffersA;
				}
				dsDif.file1 = file1;
				dsDif.file2 = file2;
				dsDif.sopInstanceUid1 = sopInstanceUid1;
				dsDif.sopInstanceUid2 = sopInstanceUid2;

				// Close Streams

				ins1.Close();
				ins2.Close();
			}
			catch (Exception e) {
				Logator.Warning(e.Message, e);
				ins1.Close();
				ins2.Close();
				throw;
			}
			finally
			{
				if (fs1 != null)
				{
					fs1.Close();
				}
				if (fs2 != null)
				{
					fs2.Close();
				}
			}

			return dsDif;
		}


		// Load only the header
		public static Dataset LoadHeader(string fileName) {
			if (fileName == null || !File.Exists(fileName))
			{
				throw new FileNotFoundException(string.Format("Cannot load file, path <{0}>", fileName));
			}
			return LoadHeader(new FileInfo(fileName));
		}

		public static Dataset LoadHeader(FileInfo file) {
			if (file == null) throw new ArgumentNullException("file");
			if (!file.Exists)
			{
				throw new FileNotFoundException(string.Format("Cannot load file, path <{0}>", file.FullName));
			}
			
			Dataset ds = null;
			DcmParser parser = null;
			Stream ins = null;
			
			try
			{
				ins = new BufferedStream(new FileStream(file.FullName, FileMode.Open, FileAccess.Read));
				LoadHeader(ins, out ds, out parser);
			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				// If the FileStream constructor throws, ins is still null here.
				if (ins != null) ins.Close();
			}
			return ds;
		}

        /// <summary>
        /// Parses up to Pixel Data and leaves the parser's ReadTag, ReadVR and ReadLength
        /// describing that element, with the stream positioned at its value. Callers rely on this
        /// position to stream the pixels themselves. If the format is not recognised, the stream is
        /// closed before the exception is thrown.
        /// </summary>
        public static void LoadHeader(Stream ins, out Dataset ds, out DcmParser parser) {
			parser = new DcmParser(ins);
			ds = new Dataset();
			
			FileFormat fileFormat = parser.DetectFileFormat();
			if (fileFormat == null)
			{
				ins.Close();
				throw new FormatException("DICOM header loading failed, unknown or empty file format");
			}
			
			parser.DcmHandler = ds.DcmHandler;
			parser.ParseDcmFile(fileFormat, Tags.PixelData);
		}
		
		// Modifies the attribute values written in the DSet
		// If attribute is not present in the file, it will be added
		// other attributes won't be touched
		public static void Modify(string fileName, Dataset newAttributes) {
			string transferSyntax;
			
			// Generate a temp file
			string tmpFileName = Path.GetTempPath() + Path.GetRandomFileName();

			// Create factory
			DcmObjectFactory of = DcmObjectFactory.Instance;

			// Open files
			FileStream fin = new FileStream(fileName, FileMode.Open, FileAccess.Read);
			FileStream fout = new FileStream(tmpFileName, FileMode.Create, FileAccess.Write);
			Stream ins=null, outs=null;
			
			try
			{
				ins = new BufferedStream(fin);
				DcmParser parser = null;
				Dataset ds = null;
				LoadHeader(ins, out ds, out parser);

				// Look for the Transfer Syntax
				if (ds.FileMetaInfo != null)
				{
					transferSyntax = ds.FileMetaInfo.TransferSyntaxUID;
				}
				else
				{
					transferSyntax = UIDs.ImplicitVRLittleEndian;
					ds.FileMetaInfo = of.NewFileMetaInfo(
						ds.GetString(
							Tags.SOPClassUID),
						ds.GetString(
							Tags.SOPInstanceUID), transferSyntax);
				}

				if (newAttributes != null && newAttributes.Size != 0) {
					foreach (DcmElement el in newAttributes) {
						// Put replaces an existing element with the same tag or adds a new one.
						// Elements not present in newAttributes are left unchanged.
						ds.Put(el);
					}
				}

				outs = new BufferedStream(fout);

				DcmEncodeParam encodeParam = new DcmEncodeParam(
					DcmDecodeParam.ValueOf(transferSyntax).ByteOrder, 
					DcmDecodeParam.ValueOf(transferSyntax).ExplicitVR,
					DcmDecodeParam.ValueOf(transferSyntax).Deflated,
					DcmDecodeParam.ValueOf(transferSyntax).Encapsulated,
					DcmDecodeParam.ValueOf(transferSyntax).SkipGroupLen,
					false,
					false
					);
				// Writes the meta information and the modified header. The pixel data and any
				// trailing elements are then copied from the original stream, because the header
				// load stopped at Pixel Data.
				ds.WriteFile(outs, encodeParam);

				DcmDecodeParam decodeParam;

				if (parser.ReadTag == Tags.PixelData)
				{
					decodeParam = parser.DcmDecodeParam;
					ds.WriteHeader(outs, encodeParam,
						parser.ReadTag, parser.ReadVR, parser.ReadLength);
					// Encapsulated pixel data is an undefined-length sequence of Items ending with
					// a Sequence Delimitation Item of length 0. Each fragment is copied unchanged.
					if (encodeParam.Encapsulated)
					{
						parser.ParseHeader();
						while (parser.ReadTag == Tags.Item)
						{
							ds.WriteHeader(outs, encodeParam,
								parser.ReadTag, VRs.NONE, parser.ReadLength);
							Copy(parser.InputStream, outs, parser.ReadLength);
							parser.ParseHeader();
						}
						if (parser.ReadTag != Tags.SeqDelimitationItem)
							throw new FormatException("Unexpected Tag");
						if (parser.ReadLength != 0)
							throw new FormatException(
								"No more data expected after pixel data fragments");
						ds.WriteHeader(outs, encodeParam,
							Tags.SeqDelimitationItem, VRs.NONE, parser.ReadLength);
					}
					else
					{
						if (parser.ReadTag != Tags.PixelData)
							throw new FormatException("Unexpected Tag");
						Copy(parser.InputStream, outs, parser.ReadLength);
					}
					// Elements after Pixel Data are parsed into the cleared dataset and appended,
					// so trailing attributes survive the rewrite without their headers being
					// written twice.
					ds.Clear();
					parser.ParseDataset(decodeParam, 0);
					ds.WriteDataset(outs, encodeParam);
				}

				ins.Close();
				outs.Close();
			
				// Replace original with temp file and delete temp file
				File.Copy(tmpFileName, fileName, true);
			}
			catch (Exception e)
			{
				Logator.Debug("Exception caught", e);
				ins.Close();
				if (outs != null)
					outs.Close();
				throw;
			}
			finally
			{
				if (fin != null)
				{
					fin.Close();
				}
				if (fout != null)
				{
					fout.Close();
				}
				File.Delete(tmpFileName);
			}
		}

		// Modifies the attribute values written in the DSet
		// If attribute is not present in the file, it will be added
		// other attributes won't be touched
		public static void Replace(Dataset ds, string[,] changes) {

			if (ds == null) throw new ArgumentNullException("ds");
			ArrayList arrayList = new ArrayList();
			// DsProcessing fills arrayList with the elements to change. Each one is removed and
			// then put back, so the new VR replaces the old one instead of being merged with it.
			Dataset.DsProcessing(ds, changes, arrayList);
			if (arrayList.Count > 0) {
				foreach (Dataset.DcmElemStruct element in arrayList) {
					ds.Remove(element.TagValue);
					ds.PutXX(element.TagValue, element.VRValue, element.ItemValue);
				}
			}
			arrayList.Clear();
		}

		/// <summary>
		/// Writes one .mpg file per non-empty pixel data fragment, named &lt;dicom
		/// name&gt;.&lt;n&gt;.mpg starting at 0, and returns their paths in order.
		/// </summary>
		public static string[] Dcm2Mpeg(FileInfo inputDCMFile, string outputPath)
		{
			DirectoryInfo di = new DirectoryInfo(outputPath);
			if (!di.Exists)
			{
				di.Create();
			}
			
			string basefile = System.IO.Path.Combine(di.FullName, inputDCMFile.Name);
			
			FileStream fin = new FileStream(inputDCMFile.FullName, FileMode.Open, FileAccess.Read);
			String ext = ".mpg";
			string transferSyntax;
			Stream ins = null, img = null;
			int fragmentFileIndex = 0;

			ins = new BufferedStream(fin);

			DcmParser parser = null;
			Dataset ds = null;
			LoadHeader(ins, out ds, out parser);
			
			if (ds.FileMetaInfo != null) transferSyntax = ds.FileMetaInfo.TransferSyntaxUID;
			else transferSyntax = null;
			// Only the MPEG2 transfer syntax is accepted. A file without meta information is
			// rejected as well.
			if (transferSyntax != UIDs.MPEG2) {
				fin.Close();
				throw new Exception("Embedded MPEG data expected or unknown transfer syntax");
			}

			FileStream fimg = new System.IO.FileStream(basefile + "." + fragmentFileIndex + ext, System.IO.FileMode.Create, FileAccess.Write);
			img = new BufferedStream(fimg);
			try {
				if (parser.ReadTag == Tags.PixelData) {
					parser.ParseHeader();
					while (parser.ReadTag == Tags.Item) {
						Copy(parser.InputStream, img, parser.ReadLength);
						parser.ParseHeader();
						// After each fragment a new file is opened, so the last opened file is
						// always empty. It is deleted below and the counter is reduced by one. If
						// there are no fragments the counter becomes -1 and an empty array is
						// returned.
						if (img.Length != 0) {
							img.Close();
							fimg.Close();
							fragmentFileIndex++;
							fimg = new FileStream(basefile + "." + fragmentFileIndex + ext, FileMode.Create, FileAccess.Write);
							img = new BufferedStream(fimg);
						}
					}
					if (img.Length == 0) {
						img.Close();
						fimg.Close();
						File.Delete(basefile + "." + fragmentFileIndex + ext);
						fragmentFileIndex--;
					}
					if (parser.ReadTag != Tags.SeqDelimitationItem)
						throw new FormatException("Unexpected Tag");
					if (parser.ReadLength != 0)
						throw new FormatException("No more data expected after pixel data fragments");
				}

				ds.Clear();
				String[] fileNames = new String[fragmentFileIndex+1];

				for (int i = 0; i <= fragmentFileIndex; i++) {

					fileNames[i] = basefile + "." + i + ext;
				}

				return fileNames;
			}
			catch (Exception e)
			{
				Logator.Debug("Exception caught", e);
				ins.Close();
				throw;
			}
			finally
			{
				if (fin != null)
				{
					fin.Close();
				}
				if (fimg != null)
				{
					fimg.Close();
				}
			}
		}
		
		public static void DicomizeImage(String pStrJpegFile, String pStrDicomFile, Dataset pDsNewAttributes) {

			Dataset ds = new Dataset();

			ds.FileMetaInfo = DcmObjectFactory.Instance.NewFileMetaInfo(
				UIDs.SecondaryCaptureImageStorage,
				pDsNewAttributes.GetString(Tags.SOPInstanceUID), 
				UIDs.ImplicitVRLittleEndian);

			ds.PutCS(Tags.Modality, "SC");
			ds.PutLO(Tags.Manufacturer, "DALLETIX-CD");
			ds.PutIS(Tags.SeriesNumber, 1);
			ds.PutIS(Tags.InstanceNumber, 1);
			ds.PutLT(Tags.ImageComments, "Dicomized by DALLETIX-CD Software");
			
			ds.PutUS(Tags.PlanarConfiguration, 0);

			ds.PutUI(Tags.SOPClassUID, 
					UIDs.SecondaryCaptureImageStorage);

			// The || means a null pDsNewAttributes throws in the Size check, and it has already
			// been used above for the SOP Instance UID. Attributes supplied by the caller override
			// the defaults set before.
			if (pDsNewAttributes != null || pDsNewAttributes.Size != 0) {
				foreach (DcmElement el in pDsNewAttributes) {
					ds.Put(el);
				}
			}

			// Add JPEG Attributes

			Bitmap bImg = new Bitmap(pStrJpegFile);

			ds.PutUS(Tags.SamplesPerPixel, 3);
			ds.PutCS(Tags.PhotometricInterpretation, "RGB");
			// Rows and Columns come from the decoded bitmap, so caller-supplied values for them
			// are overwritten.
			ds.PutUS(Tags.Rows, bImg.Height);
			ds.PutUS(Tags.Columns, bImg.Width);
			ds.PutUS(Tags.BitsAllocated, 8);
			ds.PutUS(Tags.BitsStored, 8);
			ds.PutUS(Tags.HighBit, 7);
			ds.PutUS(Tags.PixelRepresentation, 0);

			Stream outputStream = new BufferedStream(
									new FileStream(
											pStrDicomFile,
											FileMode.Create,
											FileAccess.Write));

			try {
			// Default transfer syntax
			string transferSyntax;
			if (ds.FileMetaInfo != null) 
				transferSyntax = ds.FileMetaInfo.TransferSyntaxUID;
			else transferSyntax = UIDs.ImplicitVRLittleEndian;

			DcmEncodeParam encParam = new DcmEncodeParam(
				DcmDecodeParam.ValueOf(transferSyntax).ByteOrder,
				DcmDecodeParam.ValueOf(transferSyntax).ExplicitVR,
				DcmDecodeParam.ValueOf(transferSyntax).Deflated,
				DcmDecodeParam.ValueOf(transferSyntax).Encapsulated,
				DcmDecodeParam.ValueOf(transferSyntax).SkipGroupLen,
				false,
				false
				);
			ds.WriteFile(outputStream, encParam);
			// The value length is height * width * 3 bytes, for example 640x480 gives 921600.
			// Pixels are then written row by row as interleaved R, G, B bytes, matching
			// PlanarConfiguration 0. An odd product is padded with one zero byte to an even length.
			int pixelLength = (bImg.Height * bImg.Width)*3;
			ds.WriteHeader(outputStream, encParam,
				Tags.PixelData, VRs.OW, pixelLength + pixelLength % 2);

			for (int i = 0; i < bImg.Height; i++) {
				for (int j = 0; j < bImg.Width; j++) {
					outputStream.WriteByte(bImg.GetPixel(j,i).R);
					outputStream.WriteByte(bImg.GetPixel(j,i).G);
					outputStream.WriteByte(bImg.GetPixel(j,i).B);
				}
			}
			if (pixelLength % 2 != 0) outputStream.WriteByte(0);
			
			} finally {
			// The bitmap and the output file are released when writing fails, too.
			bImg.Dispose();
			outputStream.Close();
			}
		}

		public static void DicomizeVideo(String pStrVideoFile, 
			String pStrDicomFile, Dataset pDsNewAttributes) {

			String mpgFile = pStrVideoFile+".mpg";
			String transferSyntax;

			// CDTH Command Obtaining

			String 	baseCommand = "-i \"" + pStrVideoFile + "\" -sameq -target pal-dvd -v 0 \"" 
				+ mpgFile + "\"";

			// Let's run FFMPEG!
			File.Delete(mpgFile);
			// FFmpeg converts the source to a PAL DVD MPEG-2 stream. The old output file is
			// deleted first so that a failed run cannot leave a stale file behind, and any run
			// that produces an empty file is treated as a failure.
			Compression.ExecuteCmd(FFMPEG, baseCommand);

			if (new FileInfo(mpgFile).Length == 0)
				throw (new Exception("FFMPEG doesn't succeeded due to encoding troubles"));

			// Frame Increment Pointer is set to the Frame Time tag, as an attribute tag (AT).
			pDsNewAttributes.PutXX(Tags.FrameIncrementPointer, VRs.AT, "(0018,1063)");
			Dataset ds = Compression.CreateChangesDs(pDsNewAttributes);

			// Creation of the streams...
			FileStream fout = new FileStream(pStrDicomFile, FileMode.Create, FileAccess.Write);
			FileStream fin = new FileStream(mpgFile, FileMode.Open, FileAccess.Read,FileShare.Read);
			Stream outputStream = null;
			Stream inputStream  = null;

			try
			{
				outputStream = new BufferedStream(fout);
				
				// Default transfer syntax
				transferSyntax = UIDs.MPEG2;
				DcmEncodeParam encParam = new DcmEncodeParam(
					DcmDecodeParam.ValueOf(transferSyntax).ByteOrder,
					DcmDecodeParam.ValueOf(transferSyntax).ExplicitVR,
					DcmDecodeParam.ValueOf(transferSyntax).Deflated,
					DcmDecodeParam.ValueOf(transferSyntax).Encapsulated,
					DcmDecodeParam.ValueOf(transferSyntax).SkipGroupLen,
					false,
					false
					);

				// Declaring the DICOM <DSet>			
				DcmObjectFactory of = DcmObjectFactory.Instance;
				ds.FileMetaInfo = of.NewFileMetaInfo(UIDs.SecondaryCaptureImageStorage,
					pDsNewAttributes.GetString(Tags.SOPInstanceUID), UIDs.MPEG2);
				ds.PutUI(Tags.SOPClassUID, UIDs.SecondaryCaptureImageStorage);
				ds.PutXX(Tags.Modality, "SC");
				
				if (pDsNewAttributes != null || pDsNewAttributes.Size != 0) {
					foreach (DcmElement el in pDsNewAttributes) {
						ds.Put(el);
					}
				}

				ds.WriteFile(outputStream, encParam);

				// Open a new Stream for the input file			
				inputStream = new BufferedStream(fin);

				// Write Data Attribute
				// Undefined length, for fragments.
				ds.WriteHeader(outputStream, encParam, Tags.PixelData, VRs.OB,
					-1);
				// An empty Basic Offset Table comes first, then the MPEG stream as one fragment.
				ds.WriteHeader(outputStream, encParam, Tags.Item, VRs.NONE, 0);
				// An odd-sized MPEG is padded with one zero byte, so the item length is even.
				int mpegLength = (int)inputStream.Length;
				ds.WriteHeader(outputStream, encParam, Tags.Item, VRs.NONE, mpegLength + mpegLength % 2);
				Copy(inputStream, outputStream, mpegLength);
				if (mpegLength % 2 != 0) outputStream.WriteByte(0);
				ds.WriteHeader(outputStream, encParam, Tags.SeqDelimitationItem, VRs.NONE, 0);
				
				ds.Clear();
				outputStream.Close();
				inputStream.Close();

				// Auto-Delete .MPG
				File.Delete(mpgFile);

				Logator.Info("DICOM+MPEG file created at " + pStrDicomFile);
			}
			catch (Exception e)
			{
				Logator.Error("Exception caught", e);
				if (outputStream != null) outputStream.Close();
				if (inputStream != null) inputStream.Close();
				throw;
			}
			finally
			{
				if (fout != null)
				{
					fout.Close();
				}
				if (fin != null)
				{
					fin.Close();
				}
			}
		}

		/// <summary>
		/// Dicomize an exisitng Pdf file
		/// </summary>
		/// <param name="pStrPdfFilePath">Source file to be encapsulated + Destination pdf object</param>
		/// <param name="pStrDcmFilePath">Destination dicom file</param>
		/// <param name="pDsNewAttributes">Dicom Attributes of the destination object</param>
		/// <param name="pError">.dcm filename on success, error's msg otherwise</param>
		/// <returns>If the process succeeds</returns>
		public static bool DicomizePdf(String pStrPdfFilePath, String pStrDcmFilePath, Dataset pDsNewAttributes, out string pError){
			Logator.Debug("FFormat.DicomizePdf()...Entering");
			return DicomizeEncapsulatedDocument("application/pdf", pStrPdfFilePath, pStrDcmFilePath, pDsNewAttributes, out pError);
		}

		/// <summary>
		/// Dicomize an exisitng Cda file
		/// </summary>
		/// <param name="pStrCdaFilePath">Source file to be encapsulated + Destination cda object</param>
		/// <param name="pStrDcmFilePath">Destination dicom file</param>
		/// <param name="pDsNewAttributes">Dicom Attributes of the destination object</param>
		/// <param name="pError">error's msg</param>
		/// <returns>If the process succeeds</returns>
		public static bool DicomizeCda(String pStrCdaFilePath, String pStrDcmFilePath, Dataset pDsNewAttributes, out string pError) {
			Logator.Debug("FFormat.DicomizeCda()...Entering");
			return DicomizeEncapsulatedDocument("text/XML", pStrCdaFilePath, pStrDcmFilePath, pDsNewAttributes, out pError);
		}

		/// <summary>
		/// Returns false with a message in pError if an input is invalid, the MIME type is unknown,
		/// or writing fails. On success pError holds the destination path. Only "application/pdf"
		/// and "text/XML" are mapped to a SOP class.
		/// </summary>
		private static bool DicomizeEncapsulatedDocument(string pMimeType, string pStrFilePath, string pStrDcmFilePath, Dataset pDsNewAttributes, out string pError) {

			bool ret = true;
			pError = null;

			if (String.IsNullOrEmpty(pStrFilePath) || !File.Exists(pStrFilePath)) {
				pError =  "Can't find document to be encapsulated!!!";
				ret = false;
			}
			else if (String.IsNullOrEmpty(pStrDcmFilePath)) {
				pError =  "Can't find dicomization destination!!!";
				ret = false;
			}
			else if (pDsNewAttributes == null) {
				pError =  "No dataset with valid attributes";
				ret = false;
			}
			else {

				// Debug Text
				StringBuilder sDebug = new StringBuilder();
				sDebug.AppendLine("FFormat.DicomizeEncapsulatedDocument()...Entering");
				sDebug.AppendLine(String.Format("Document to encapsulate: {0}", pStrFilePath));
				sDebug.AppendLine(String.Format("Dcm: {0}", pStrDcmFilePath));
				Logator.Debug(sDebug.ToString());

				string cuid, modality;
				switch (pMimeType) {
					case "application/pdf":
						cuid = UIDs.EncapsulatedPDFSC;
						modality = "OT";
						break;
					case "text/XML":
						cuid = UIDs.EncapsulatedCDASC;
						modality = "SR";
						break;
					default:
						pError = "Unkown Mime type: " + pMimeType;
						return false;
				}

				BufferedStream outputStream = null, inputStream = null;
				FileInfo fileInfo = null;
				try {

					// Declare Dicom Attributes
					Dataset ds = new Dataset();
					ds.FileMetaInfo = DcmObjectFactory.Instance.NewFileMetaInfo(cuid, pDsNewAttributes.GetString(Tags.SOPInstanceUID), UIDs.ImplicitVRLittleEndian);
					ds.PutCS(Tags.Modality, modality);
					ds.PutLO(Tags.Manufacturer, "DALLETIX-CD");
					ds.PutIS(Tags.SeriesNumber, 1);
					ds.PutIS(Tags.InstanceNumber, 1);
					ds.PutUI(Tags.SOPClassUID, cuid);
					ds.PutCS(Tags.ConversionType, "WSD");
					ds.PutCS(Tags.BurnedInAnnotation, "YES");

					if (pDsNewAttributes != null || pDsNewAttributes.Size != 0) {
						foreach (DcmElement el in pDsNewAttributes) {
							ds.Put(el);
						}
					}

					// Try to configure streams
					outputStream = new BufferedStream(new FileStream(pStrDcmFilePath, FileMode.Create, FileAccess.Write));

					// Default transfer syntax
					string transferSyntax;
					if (ds.FileMetaInfo != null)
						transferSyntax = ds.FileMetaInfo.TransferSyntaxUID;
					else
						transferSyntax = UIDs.ImplicitVRLittleEndian;

					DcmEncodeParam encParam = new DcmEncodeParam(
						DcmDecodeParam.ValueOf(transferSyntax).ByteOrder,
						DcmDecodeParam.ValueOf(transferSyntax).ExplicitVR,
						DcmDecodeParam.ValueOf(transferSyntax).Deflated,
						DcmDecodeParam.ValueOf(transferSyntax).Encapsulated,
						DcmDecodeParam.ValueOf(transferSyntax).SkipGroupLen,
						false,
						false);

					ds.WriteFile(outputStream, encParam);

					// "File length must be EVEN" in order to be compliant with DICOM rules
					fileInfo = new FileInfo(pStrFilePath);
					// DICOM values must have an even length, so an odd file gets one extra byte.
					// For example 1001 bytes is declared as 1002, and a 0x00 pad byte is written
					// after the copy.
					long filelength = ((fileInfo.Length & 1) == 0) ? fileInfo.Length : fileInfo.Length + 1;
					inputStream = new BufferedStream(fileInfo.OpenRead());

					// Write Data Attribute
					ds.WriteHeader(outputStream, encParam, Tags.EncapsulatedDocument, VRs.OB, (int)filelength);

					// Copy Stream
					int BUFFER_SIZE = 2048;
					byte[] buffer = new byte[BUFFER_SIZE];
					int read = 0;
					while ((read = inputStream.Read(buffer, 0, BUFFER_SIZE)) > 0)
						outputStream.Write(buffer, 0, read);

					// Even Check
					if (filelength != fileInfo.Length)
						outputStream.WriteByte(0);	// Write a 0x00 Pad

					// Required attribute by DICOM3.0 doesn't exists: Add It!
					ds = new Dataset();
					ds.PutLO(Tags.MIMETypeOfEncapsulatedDocument, pMimeType);
					ds.WriteFile(outputStream, encParam);

				}
				catch (Exception e) {
					pError = String.Format("Encapsulated Document Dicomization Process failed: {0}", e.Message);
					Logator.Error(pError, e);
					ret = false;
				}
				finally {
					if (outputStream != null)
						outputStream.Close();
					if (inputStream != null)
						inputStream.Close();
				}
			}

			if (ret) {
				pError = pStrDcmFilePath;
				Logator.Debug("dicomization SUCCEEDED!!!");
			}

			return ret;
		}		

		public static bool CreatePresentationStateFile(String pStrDestFileName, String pSOPClassUID, Dataset pDsAttributes, out string pError) {
			
			bool ret = true;
			Stream outputStream = null;
			try
			{
				// Declare Dicom Attributes
				Dataset ds = new Dataset();

				// Dataset Specific Character Set
				ds.FileMetaInfo = DcmObjectFactory.Instance.NewFileMetaInfo(pSOPClassUID, pDsAttributes.GetString(Tags.SOPInstanceUID), UIDs.ExplicitVRLittleEndian);
				// ISO_IR 100 declares Latin-1 for text values. A caller-supplied Specific
				// Character Set replaces it in the loop below.
				ds.PutCS(Tags.SpecificCharacterSet, "ISO_IR 100");

				ds.PutCS(Tags.Modality, "PR");
				ds.PutLO(Tags.Manufacturer, "DALLETIX-CD");
				ds.PutIS(Tags.SeriesNumber, 1);
				ds.PutIS(Tags.InstanceNumber, 1);
				ds.PutLT(Tags.ImageComments, "Dicomized by DALLETIX-CD Software");
				ds.PutUI(Tags.SOPClassUID, pSOPClassUID);

				if (pDsAttributes != null || pDsAttributes.Size != 0) {
					foreach (DcmElement el in pDsAttributes) {
						ds.Put(el);
					}
				}

				// Try to configure streams

				// Create destination Path if it doesn't exists yet
				String dirName = Path.GetDirectoryName(pStrDestFileName);
				// The destination directory is created if it does not exist. A file name with no
				// directory part gives an empty dirName: the file goes to the current directory.
				if (dirName != "" && !Directory.Exists(dirName)) {
					DirectoryInfo dirInfo = Directory.CreateDirectory(dirName);
					Logator.Info(string.Format("Directory was created successfully: {0}", 
						dirInfo.ToString()));
				}

				outputStream = new BufferedStream(new FileStream(pStrDestFileName, FileMode.Create, FileAccess.Write));

				// Default transfer syntax
				string transferSyntax = ds.FileMetaInfo.TransferSyntaxUID;
				
				DcmEncodeParam encParam = new DcmEncodeParam(
					DcmDecodeParam.ValueOf(transferSyntax).ByteOrder,
					DcmDecodeParam.ValueOf(transferSyntax).ExplicitVR,
					DcmDecodeParam.ValueOf(transferSyntax).Deflated,
					DcmDecodeParam.ValueOf(transferSyntax).Encapsulated,
					DcmDecodeParam.ValueOf(transferSyntax).SkipGroupLen,
					false,
					false);

				ds.WriteFile(outputStream, encParam);
				

				pError = null;
			}
			catch (Exception e) {
				pError = string.Format("The process failed: {0}", e.Message);
				Logator.Error(pError, e);
				ret = false;
			}
			finally {
				
				if (outputStream != null)
					outputStream.Close();
				
			}

			return ret;
		}

	}
}
