namespace RenbeBex
{
    using RenbeBex.data;
    using RenbeBex.util;
    using RenbeBex.scu;
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using RenbeBex.dict;
    using System.Globalization;

    public sealed class Compression
    {
        // Methods
        private Compression()
        {
        }
        // Properties
        public static bool VerifyLosslessCompression
        {
            get
            {
                return verifyLosslessCompression;
            }
            set
            {
                verifyLosslessCompression = value;
            }
        }
        //Internal variables
        private static bool verifyLosslessCompression = true;
        
        private static string DCMJ2PNM = "dcmtk" + Path.DirectorySeparatorChar + "dcmj2pnm.exe";
        private static string DCMSCALE = "dcmtk" + Path.DirectorySeparatorChar + "dcmscale.exe";
        private static string DCMCRLE = "dcmtk" + Path.DirectorySeparatorChar + "dcmcrle.exe";
        private static string DCMDRLE = "dcmtk" + Path.DirectorySeparatorChar + "dcmdrle.exe";
        private static string DCMCJPEG = "dcmtk" + Path.DirectorySeparatorChar + "dcmcjpeg.exe";
        private static string DCMDJPEG = "dcmtk" + Path.DirectorySeparatorChar + "dcmdjpeg.exe";
        private static string FFMPEG = "ffmpeg" + Path.DirectorySeparatorChar + "ffmpeg.exe";

        public static string UNCOMPRESS = "uncompress";
        public static string LOSSY_COMPRESSION = "lossy compression";
        public static string LOSSLESS_COMPRESSION = "lossless compression";
        public static string NOT_SUPPORTED = "compression not supported";

        private const long DERIVATION_DESCRIPTION = 0x00082111L;
        private const long CINE_RATE = 0x00180040L;
        private const long FRAME_TIME = 0x00181063L;
        
        /// <summary>
        /// Compress the source image into LI_BASELINE Standard
        /// </summary>
        /// <param name="sourceImage">Source Image to compress</param>
        /// <param name="destImage">Dest image created</param>
        /// <param name="frameIndex">Indicates if the image is a pic of a sequence, or default (0)</param>
        /// <exception cref="System.IO.FileNotFoundException">Raised when the destination file has not been generated</exception>
        /// <exception cref="System.InvalidOperationException">Raised when the TransferSyntax its unknown</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Raised when the sort of window level its unknown</exception>
        public static void FN8(string sourceImage, string destImage, LansaNix.LI_WINDOW_LEVEL windowLevel, long frameIndex)
        {
            LansaNix.LI_NEW_SIZE newSize = new LansaNix.LI_NEW_SIZE();
            newSize.Proportion = 0;
            newSize.Columns = 0;
            newSize.Rows = 0;
            Compression.FN8(sourceImage, destImage, newSize, windowLevel, frameIndex);
        }
        /// <summary>
        /// Compress the source image into LI_BASELINE Standard
        /// </summary>
        /// <param name="sourceImage">Source Image to compress</param>
        /// <param name="destImage">Dest image created</param>
        /// <param name="targetSize">Arguments specifying the size/ration after the transformation</param>
        /// <param name="frameIndex">Indicates if the image is a pic of a sequence, or default (0)</param>
        /// <exception cref="System.IO.FileNotFoundException">Raised when the destination file has not been generated</exception>
        /// <exception cref="System.InvalidOperationException">Raised when the TransferSyntax its unknown</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Raised when the sort of window level its unknown</exception>
        public static void FN8(string sourceImage, string destImage, LansaNix.LI_NEW_SIZE targetSize, LansaNix.LI_WINDOW_LEVEL windowLevel, long frameIndex)
        {
            // Whatever frameIndex the caller passes is overwritten here, so the value actually
            // used is always 1.
            frameIndex = 1;
            string cmd;
            int bitsAlloc;
            string auxSize;
            string fmt;

            // The header is read only to pick the decompression tool and the tags it needs. The
            // pixel data itself is handled by the DCMTK executables.
            Dataset ds = FFormat.LoadHeader(sourceImage);

            if (Compression.CheckImageIntoInstance(ds)) // If de Imagen
            {
                if (ds.FileMetaInfo != null)
                {
                    fmt = ds.FileMetaInfo.TransferSyntaxUID;
                }
                else
                {
                    // A file with no meta header is assumed to be Implicit VR Little Endian, which
                    // makes it go through dcmdjpeg.
                    fmt = UIDs.ImplicitVRLittleEndian;
                }


                //If de compresion
                if ((fmt == UIDs.JPEGBaseline) || (fmt == UIDs.JPEGExtended) || (fmt == UIDs.JPEGLossless) || (fmt == UIDs.JPEGLLSLossless) || (fmt == UIDs.ImplicitVRLittleEndian) || (fmt == UIDs.ExplicitVRLittleEndian) || (fmt == UIDs.ExplicitVRBigEndian))
                {
                    cmd = "\"" + sourceImage + "\"" + " " + "\"" + destImage + "\"";
                    Utils.ExeCommand(DCMDJPEG, cmd);
                }
                else if (fmt == UIDs.RLELossless)
                {
                    cmd = "\"" + sourceImage + "\"" + " " + "\"" + destImage + "\"";
                    Utils.ExeCommand(DCMDRLE, cmd);
                }
                else
                {
                    throw new InvalidOperationException("Unknown TransferSyntax");
                }

                // OPERATIONES CON IMAGEN - Escalar
                if ((targetSize.Proportion != 0 && targetSize.Proportion != 1) || (targetSize.Rows != 0) || (targetSize.Columns != 0))
                {
                    // For stored depths above 8 bits, the image is encoded with dcmcjpeg and then
                    // decoded again before scaling. The pixel data is rewritten in place in
                    // destImage.
                    if (ds.GetInteger(Tags.BitsStored) > 8)
                    {      
                        cmd = ("+eb" + " +q 100 " + "\"" + destImage + "\"" + " " + "\"" + destImage + "\"");
                        Utils.ExeCommand(DCMCJPEG, cmd);
                        cmd = "\"" + destImage + "\"" + " " + "\"" + destImage + "\"";
                        Utils.ExeCommand(DCMDJPEG, cmd);
                    }
                    // Proportion wins over Rows, and Rows wins over Columns. Only one scaling
                    // operation runs. A proportion of 0 or 1 means "no proportional scaling".
                    if (targetSize.Proportion != 0 && targetSize.Proportion != 1)
                    {
                        //dcm2pnm sólo acepta '.' para separador decimal, independientemente de la configuración regional
                        auxSize = Convert.ToString(targetSize.Proportion, NumberFormatInfo.CurrentInfo).Replace(",", ".");

                        cmd = "+Sxf " + auxSize + " " + "\"" + destImage + "\"" + " " + "\"" + destImage + "\"";
                        Utils.ExeCommand(DCMSCALE, cmd);
                    }
                    else
                    {
                        if (targetSize.Rows != 0)
                        {
                            cmd = "+Syv " + Convert.ToString(targetSize.Rows, 10) + " " + "\"" + destImage + "\"" + " " + "\"" + destImage + "\"";
                            Utils.ExeCommand(DCMSCALE, cmd);
                        }
                        else if (targetSize.Columns != 0)
                        {
                            cmd = "+Sxv " + Convert.ToString(targetSize.Columns, 10) + " " + "\"" + destImage + "\"" + " " + "\"" + destImage + "\"";
                            Utils.ExeCommand(DCMSCALE, cmd);
                        }
                    }

                }
                //Check WL attributes
                ds = FFormat.LoadHeader(sourceImage);
                bitsAlloc = ds.GetInteger(Tags.BitsAllocated);

                // The window/level step runs only for images with more than 8 bits allocated. An
                // 8-bit image keeps its decompressed pixels.
                if (bitsAlloc > 8)
                {
                    if (windowLevel.SortOfWL == LansaNix.LI_PREDEFINED_WL.LI_NONE)
                    {
                        cmd = "-W";
                    }
                    else
                        if (windowLevel.SortOfWL == LansaNix.LI_PREDEFINED_WL.LI_CUSTOM_WL)
                        {
                            cmd = string.Format("+Ww {0} {1}", Convert.ToString(windowLevel.Center, 10), Convert.ToString(windowLevel.Width, 10)) ;
                        }
                        else if (windowLevel.SortOfWL == LansaNix.LI_PREDEFINED_WL.LI_ORIGINAL_WL)
                        {
                            //check for some values
                            if (ds.Contains(Tags.WindowCenter) && ds.Contains(Tags.WindowWidth))
                            {
                                cmd = "+Wi 1";
                            }
                            //if wide and level do not exist in dataset, change to Automatic
                            else
                            {
                                Logator.Warning("OriginalWL can't be performed without WC and WW values, changing to AutomaticWL");
                                // This changes the caller's copy of windowLevel only if
                                // LI_WINDOW_LEVEL is a reference type. Either way, the command
                                // used is the same as for automatic window.
                                windowLevel.SortOfWL = LansaNix.LI_PREDEFINED_WL.LI_AUTOMATIC_WL;
                               
                                cmd = "+Wn";
                            }
                        }
                        else if (windowLevel.SortOfWL == LansaNix.LI_PREDEFINED_WL.LI_AUTOMATIC_WL)
                        {
                            if (ds.Contains(Tags.WindowCenter) && ds.Contains(Tags.WindowWidth))
                            {
                                cmd = "+Wi 1";
                            }
                            else
                            {
                                cmd = "+Wn";
                            }
                        }
                        else
                        {
                            throw new ArgumentOutOfRangeException("windowLevel.SortOfWL", windowLevel.SortOfWL, "Unknown Sort of Window Level");
                        }
                        
                        // "+pl +be" makes dcmcjpeg apply the chosen window while encoding to 8-bit
                        // baseline JPEG, and dcmdjpeg then turns that back into raw pixels.
                        cmd += string.Format(" +pl +be" + " \"" + "{0}" + "\"" + " \"" + "{1}" + "\"" , destImage ,destImage);
                        Utils.ExeCommand(DCMCJPEG, cmd);

                        //Transform JPEG to raw
                        cmd = string.Format("\"" + "{0}" + "\"" + " \"" + "{1}" + "\"", destImage, destImage);
                        Utils.ExeCommand(DCMDJPEG, cmd);
                    // Fin de operaciones con la imagen
                }
               
                // The external tools report failure only by leaving no output file, so this check
                // is the only sign that the step failed.
                if (!File.Exists(destImage))
                {
                    throw new FileNotFoundException("destImage file not generated", destImage);
                }
                
                ds.Clear();
            }
            else //original class != image --- generated instance
            {
                // An instance with no Rows or Columns is not an image, so it is copied unchanged.
                File.Copy(sourceImage, destImage, true);
            }
        }
        /// <summary>
        /// Compress the source image into LI_3DC_MOVIES Standard
        /// </summary>
        /// <param name="sourceImage">Source Image to compress</param>
        /// <param name="destImage">Dest image created</param>
        /// <param name="frameIndex">Indicates if the image is a pic of a sequence, or default (0)</param>
        /// <exception cref="System.IO.FileNotFoundException">Raised when the destination file has not been generated</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Raised when the TransferSyntax its unknown</exception>
        public static void FN12(string sourceImage, string destImage, long frameIndex)
        {
            LansaNix.LI_NEW_SIZE newSize = new LansaNix.LI_NEW_SIZE();
            newSize.Proportion = 0;
            newSize.Columns = 0;
            newSize.Rows = 0;
            Compression.FN12(sourceImage, destImage, newSize, frameIndex);
        }
        /// <summary>
        /// Compress the source image into LI_BASELINE Standard
        /// </summary>
        /// <param name="sourceImage">Source Image to compress</param>
        /// <param name="destImage">Dest image created</param>
        /// <param name="targetSize">Arguments specifying the size/ration after the transformation</param>
        /// <param name="frameIndex">Indicates if the image is a pic of a sequence, or default (0)</param>
        /// <exception cref="System.IO.FileNotFoundException">Raised when the destination file has not been generated</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Raised when the TransferSyntax its unknown</exception>
        public static void FN12(string sourceImage, string destImage, LansaNix.LI_NEW_SIZE targetSize, long frameIndex)
        {
            frameIndex = 1;
            string cmd;
            string auxSize;
            string fmt;

            Dataset ds = FFormat.LoadHeader(sourceImage);
            if (Compression.CheckImageIntoInstance(ds)) // If de Imagen
            {
                if (ds.FileMetaInfo != null)
                {
                    fmt = ds.FileMetaInfo.TransferSyntaxUID;
                }
                else
                {
                    fmt = UIDs.ImplicitVRLittleEndian;
                }


                //If de compresion
                if ((fmt == UIDs.JPEGBaseline) || (fmt == UIDs.JPEGExtended) || (fmt == UIDs.JPEGLossless) || (fmt == UIDs.JPEGLLSLossless) || (fmt == UIDs.ImplicitVRLittleEndian) || (fmt == UIDs.ExplicitVRLittleEndian) || (fmt == UIDs.ExplicitVRBigEndian))
                {
                    cmd = "\"" + sourceImage + "\"" + " " + "\"" + destImage + "\"";
                    Utils.ExeCommand(DCMDJPEG, cmd);
                }
                else if (fmt == UIDs.RLELossless)
                {
                    cmd = "\"" + sourceImage + "\"" + " " + "\"" + destImage + "\"";
                    Utils.ExeCommand(DCMDRLE, cmd);
                }
                else
                {
                    throw new ArgumentOutOfRangeException("fmt", fmt, "Unknown TransferSyntax");
                }

                // OPERATIONES CON IMAGEN - Escalar
                if ((targetSize.Proportion != 0 && targetSize.Proportion != 1) || (targetSize.Rows != 0) || (targetSize.Columns != 0))
                {
                    if (targetSize.Proportion != 0 && targetSize.Proportion != 1)
                    {
                        //dcm2pnm sólo acepta '.' para separador decimal, independientemente de la configuración regional
                        auxSize = Convert.ToString(targetSize.Proportion, NumberFormatInfo.CurrentInfo).Replace(",", ".");

                        cmd = "+Sxf " + auxSize + " " + "\"" + destImage + "\"" + " " + "\"" + destImage + "\"";
                        Utils.ExeCommand(DCMSCALE, cmd);
                    }
                    else
                    {
                        if (targetSize.Rows != 0)
                        {
                            cmd = "+Syv " + Convert.ToString(targetSize.Rows, 10) + " " + "\"" + destImage + "\"" + " " + "\"" + destImage + "\"";
                            Utils.ExeCommand(DCMSCALE, cmd);
                        }
                        else if (targetSize.Columns != 0)
                        {
                            cmd = "+Sxv " + Convert.ToString(targetSize.Columns, 10) + " " + "\"" + destImage + "\"" + " " + "\"" + destImage + "\"";
                            Utils.ExeCommand(DCMSCALE, cmd);
                        }
                    }

                }

                if (!File.Exists(destImage))
                {
                    throw new FileNotFoundException("destImage file not generated");
                }
                // Fin de operaciones con la imagen

                ds.Clear();
            }
            else //original class != image --- generated instance
            {
                File.Copy(sourceImage, destImage, true);
            }
        }

        /// <summary>
        /// Compress the source image into LI_BOOKMARKER_JPEG or JPEG IMAGE Standard
        /// </summary>
        /// <param name="sourceImage">Source Image to compress</param>
        /// <param name="destImage">Dest image created</param>
        /// <param name="targetSize">Arguments specifying the size/ration after the transformation</param>
        /// <param name="compressionQuality">Range(0-100] => LossyCompression Mode</param>
        /// <param name="frameIndex">Indicates if the image is a pic of a sequence, or default (0)</param>
        /// <exception cref="System.ArgumentOutOfRangeException">Raised when the compression quality is out of the allowed range </exception>
        public static void FJ8(string sourceImage, string destImage, LansaNix.LI_NEW_SIZE targetSize, long compressionQuality, LansaNix.LI_WINDOW_LEVEL windowLevel, bool dicomHeader , long frameIndex)
        {
            // The quality must be between 1 and 100. Zero is rejected here, unlike in FJ12, where
            // zero selects lossless mode.
            if (compressionQuality <= 0 || compressionQuality > 100)
            {
                throw new ArgumentOutOfRangeException("compressionQuality", compressionQuality, "Value range is (0..100]");
            }
            Image img;
            string cmd;
            // All helpers share the single "tempFile" setting. Nested calls such as FN12 inside
            // CheckLosslessCompression reuse and delete that same path.
            string tempFile = (string)Settings.ConfigurationSettings("tempFile");

            try
            {
                decimal scale = new decimal(0);
                frameIndex = 1;
                Dataset ds = FFormat.LoadHeader(sourceImage);
                if (Compression.CheckImageIntoInstance(ds)) // If de Imagen
                {
                    int rows = ds.GetInteger(Tags.Rows);
                    int columns = ds.GetInteger(Tags.Columns);

                    //COMPRESION FN8 a archivo temporal
                    Compression.FN8(sourceImage, tempFile, new LansaNix.LI_NEW_SIZE(), windowLevel, frameIndex);

                    if (dicomHeader)
                    {
                        throw new NotImplementedException("DCMScale stills in developement phase");
                    }

                    FileStream fs = null;
                    EncoderParameter param;
                    EncoderParameters eps;
                    ImageCodecInfo myImageCodecInfo;
                    ImageCodecInfo[] encoders;
                    //Transform RAW to imageN
                    cmd = "-O +ob " + "\"" + tempFile + "\"" + " " + "\"" + tempFile + "\"";
                    Utils.ExeCommand(DCMJ2PNM, cmd);

                    //SCALE
                    fs = new FileStream(tempFile, FileMode.Open);
                    img = new Bitmap(fs);
                    Image original = img;

                   try
                    {
                        if (targetSize.Columns != 0) //colum=1024 -> escalar la imagen a  1024pixels ancho y proporcional al alto
                        {
                            // Keeps the aspect ratio. Example: Columns 1024 on a 2048x1536 source
                            // gives a scale of 0.5 and a height of 768.
                            scale = System.Convert.ToDecimal((float) targetSize.Columns/columns);
                            img = img.GetThumbnailImage((int)targetSize.Columns, (int)(scale*rows), null, System.IntPtr.Zero);
                        }
                        else if (targetSize.Rows != 0)
                        {
                            scale = System.Convert.ToDecimal((float) targetSize.Rows/rows);
                            img = img.GetThumbnailImage((int)(scale*columns), (int)targetSize.Rows, null, System.IntPtr.Zero);
                        }
                        else if (targetSize.Proportion != 0 && targetSize.Proportion != 1)
                        {
                            scale = System.Convert.ToDecimal(targetSize.Proportion);
                            img = img.GetThumbnailImage((int)(scale*columns), (int)(scale*rows), null, System.IntPtr.Zero);
                        }

                        //Encoder and compressions params
                        param = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, compressionQuality);
                        eps = new EncoderParameters(1);
                        eps.Param[0] = param;
                        myImageCodecInfo = null;
                        encoders = ImageCodecInfo.GetImageEncoders();
                        foreach (ImageCodecInfo codec in encoders)
                        {
                            if (codec.MimeType == "image/jpeg")
                            {
                                myImageCodecInfo = codec;
                                break;
                            }
                        }
                        img.Save(destImage, myImageCodecInfo, eps);
                        img.Dispose();
                        // A scaled copy replaced the decoded bitmap, which is released as well.
                        if (original != img) original.Dispose();

                    }
                   catch (Exception e)
                   {
                       Logator.Error(e.Message, e);
                       throw;
                   }
                   finally
                   {
                       if (fs != null)
                       {
                           fs.Close();
                           fs = null;
                       }

                   }

                }
                else //Instance != image -> JPEG Baseline
                {
                    File.Copy(sourceImage, destImage, true);
                }
            }
            finally
            {
                File.Delete(tempFile);
            }
        }

        /// <summary>
        /// Compress the source image into LI_3DC_MOVIES Standard
        /// </summary>
        /// <param name="sourceImage">Source Image to compress</param>
        /// <param name="destImage">Dest image created</param>
        /// <param name="targetSize">Arguments specifying the size/ration after the transformation</param>
        /// <param name="compressionQuality">Range[1-100] => LossyCompression Mode, 0 => LossLess Mode</param>
        /// <param name="frameIndex">Indicates if the image is a pic of a sequence, or default (0)</param>
        /// <exception cref="System.ArgumentOutOfRangeException">Raised when the compression quality is out of the allowed range </exception>
        public static void FJ12(string sourceImage, string destImage, LansaNix.LI_NEW_SIZE targetSize, long compressionQuality, long frameIndex)
        {
  
            string cmd;
            string tempFile = (string)Settings.ConfigurationSettings("tempFile");

            try
            {
                frameIndex = 1;
                Dataset ds = FFormat.LoadHeader(sourceImage);
                // Already compressed sources are copied unchanged instead of being compressed
                // again.
                if (Compression.CheckImageIntoInstance(ds) && !CheckAlreadyCompressedImage(ds, sourceImage)) // If de Imagen
                { 
                    //COMPRESION FN12
                    FN12(sourceImage, tempFile, targetSize, frameIndex);

                    //COMPRESION RAW to JPEG
                    if (compressionQuality == 0) //LossLess Compression
                    {
                        // "+tl" selects lossless JPEG. Its output is checked against the
                        // uncompressed temp file before it is kept.
                        cmd = "+tl " + "\"" + tempFile + "\"" + " " + "\"" + destImage + "\"";
                        Utils.ExeCommand(DCMCJPEG, cmd);
                       
                        #region VERIFY LOSLESS COMPRESSION FUNCTION
                        if (verifyLosslessCompression)
                        {
                            // A failed comparison deletes the output, so no file of unproven
                            // lossless quality is left behind.
                            if (! CheckLosslessCompression(tempFile, destImage))
                            {
                                File.Delete(destImage);
                                throw new LosslessCompressionException("Can't guarantee a secure Lossless compression");
                            }
                        } 
                        #endregion //VERIFY LOSLESS COMPRESSION FUNCTION
                        Dataset destDs = FFormat.LoadHeader(destImage);
                        // The new Derivation Description puts this assembly name and version, and
                        // the tool name, in front of the existing text.
                        string log = destDs.GetString(DERIVATION_DESCRIPTION, "");
                        Dataset changes = new Dataset();
                        string logNew = string.Format("{0} {1}.{2}.{3}.{4} - dcmcjpeg v3.6.0 - {5}", Implementation.AssemblyName, Implementation.AssemblyVersion.Major, Implementation.AssemblyVersion.Minor, Implementation.AssemblyVersion.Build, Implementation.AssemblyVersion.Revision, log);
                        changes.PutST(DERIVATION_DESCRIPTION, logNew);
                        FFormat.Modify(destImage,changes);
                    }
                    else if (compressionQuality > 0 && compressionQuality <= 100) //LossyCompression
                    {
                        // "+ee" selects extended lossy JPEG. The quality is passed to dcmcjpeg as
                        // is.
                        cmd = "+ee +q " + Convert.ToString(compressionQuality, 10) + " " + "\"" + tempFile + "\"" + " " + "\"" + destImage + "\"";
                        Utils.ExeCommand(DCMCJPEG, cmd);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException("compressionQuality");
                    }

                }
                else //Instance != image
                {
                    File.Copy(sourceImage, destImage, true);
                }
            }
            finally
            {
                File.Delete(tempFile);
            }         
        }

        /// <summary>
        /// Compress the source image into RLE Lossless Standard
        /// </summary>
        /// <param name="sourceImage">Source Image to compress</param>
        /// <param name="destImage">Dest image created</param>
        /// <param name="targetSize">Arguments specifying the size/ration after the transformation</param>
        /// <param name="frameIndex">Indicates if the image is a pic of a sequence, or default (0)</param>
        public static void RLE(string sourceImage, string destImage, LansaNix.LI_NEW_SIZE targetSize, long frameIndex) 
        {
           
            string cmd;
            string tempFile = (string)Settings.ConfigurationSettings("tempFile");

            try
            {
                frameIndex = 1;
                Dataset ds = FFormat.LoadHeader(sourceImage);
                if (Compression.CheckImageIntoInstance(ds) && !CheckAlreadyCompressedImage(ds, sourceImage)) // If de Imagen
                { 
                    //COMPRESION FN12
                    FN12(sourceImage, tempFile, targetSize, frameIndex);

                    //COMPRESION RAW to RLE
                    cmd = "\"" + tempFile + "\" \"" + destImage + "\"";
                    Utils.ExeCommand(DCMCRLE, cmd);
           
                    #region VERIFY LOSLESS COMPRESSION FUNCTION
                    if (verifyLosslessCompression)
                    {
                        if (!CheckLosslessCompression(tempFile, destImage))
                        {
                            File.Delete(destImage);
                            throw new LosslessCompressionException("Can't guarantee a secure Lossless compression");
                        }
                    }
                    #endregion //VERIFY LOSLESS COMPRESSION FUNCTION


                }
                else //Instance != image
                {
                    File.Copy(sourceImage, destImage, true);
                }
            }
            finally
            {
                File.Delete(tempFile);
            }

        }

        /// <summary>
        /// Compares two images to verify that one is a Lossless compression from other
        /// </summary>
        /// <param name="originalFile">Image uncompressed</param>
        /// <param name="compressedFile">Supposed Image compressed</param>
        public static bool  CheckLosslessCompression(string originalFile, string compressedFile)
        { 
            string tempFile = (string)Settings.ConfigurationSettings("tempFile");
            bool success;
            try
            {
            // The compressed file is decompressed back to raw into a temp file of its own, then
            // compared with the original raw file.
            Compression.FN12(compressedFile, tempFile, 0);
            DSDifference dsDiff = FFormat.CompareFiles(tempFile, originalFile);

            // The result counts as lossless only when every difference counter is zero. With no
            // value differences reported, the result is success.
            if (dsDiff.RestVV != null)
            {
                success = dsDiff.RestSV == 0 && dsDiff.RestMV == 0;
                for (int i = 0; i < dsDiff.RestVV.Length; i++)
                {
                    success = success && dsDiff.RestVV[i] == 0;
                }
            }
            else
            {
                success = true;
            }

            if (!success)
            {
                Logator.Error(dsDiff.ToString());
            }
            else
            {
                Logator.Info(dsDiff.ToString());
            }
            }
            finally
            { File.Delete(tempFile); }
            return success;            

        }

        /// <summary>
        /// Check if the image has Rows and Columns values into the second Level Dataset
        /// </summary>  
        /// <param name="ds">Dataset filled with the DICOM attributes</param>
        public static bool CheckImageIntoInstance(Dataset ds)
        {
            bool success = false;
            if (ds.Contains(Tags.Rows) && ds.Contains(Tags.Columns))
            {
                success = true;
            }
            return success;
        }
        
        /// <summary>
        /// Check if accordingly with the sourceImage info the image is already compressed
        /// </summary>  
        /// <param name="ds">Dataset filled with the DICOM attributes</param>
        public static bool CheckAlreadyCompressedImage(Dataset ds, string inputFile)
        {
            bool success = true;
            string fmt = null;
            System.IO.Stream inp = null; 
            try
            {
            inp = new BufferedStream(new FileStream(inputFile, FileMode.Open, FileAccess.Read));
            DcmParser parser = new DcmParser(inp);
            FileFormat format = parser.DetectFileFormat();
            // A file with no meta header is reported as compressed, because success starts as
            // true.
            if (format.HasFileMetaInfo)
            {
                // The transfer syntax is read from ds, not from the parsed file. The stream is
                // used only to check whether a meta header exists.
                fmt = ds.FileMetaInfo.TransferSyntaxUID;
                if ((fmt == UIDs.ImplicitVRLittleEndian) || (fmt == UIDs.ExplicitVRLittleEndian) || (fmt == UIDs.DeflatedExplicitVRLittleEndian) || (fmt == UIDs.ExplicitVRBigEndian))
                {
                    success = false;
                }
            }
            }
            finally
            {
                if (inp != null)
                {
                    inp.Close();
                }
            }
            return success;
        }

        public static bool CheckAlreadyCompressedImage(string pInputFile)
        {
            bool success = true;
            string fmt = null;

            Dataset ds = FFormat.LoadHeader(pInputFile);
            // FileMetaInfo is accessed without a null check, unlike FN8, so this assumes
            // LoadHeader always supplies a meta info object.
            if (!ds.FileMetaInfo.IsEmpty())
            {
                fmt = ds.FileMetaInfo.TransferSyntaxUID;
                if ((fmt == UIDs.ImplicitVRLittleEndian) || (fmt == UIDs.ExplicitVRLittleEndian) || (fmt == UIDs.DeflatedExplicitVRLittleEndian) || (fmt == UIDs.ExplicitVRBigEndian))
                {
                    success = false;
                }
            }

            return success;
        }
        /// <summary>
        /// Check if accordingly with the sourceImage info the image is already compressed
        /// </summary>  
        /// <param name="pDs">Dataset filled with the DICOM attributes</param>
        public static bool CheckAlreadyCompressedImage(Dataset pDs)
        {
            bool success = true;
            string fmt = null;

            if (!pDs.FileMetaInfo.IsEmpty())
            {
                fmt = pDs.FileMetaInfo.TransferSyntaxUID;
                if ((fmt == UIDs.ImplicitVRLittleEndian) || (fmt == UIDs.ExplicitVRLittleEndian) || (fmt == UIDs.DeflatedExplicitVRLittleEndian) || (fmt == UIDs.ExplicitVRBigEndian))
                {
                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// Check if the image data its already compressed
        /// </summary>
        /// <param name="pInputFile">string path or name of the sourceFile</param>
        /// <returns>string 'pixelData DICOM attribute' with NOT_SUPPORTED, UNCOMPRESS, LOSSY_COMPRESSION, LOSSLESS_COMPRESSION values</returns>
        public static string checkImageDataStructure(string pInputFile)
        {

            string imageCompression = UNCOMPRESS;

            FileStream fis = new FileStream(pInputFile, FileMode.Open, FileAccess.Read);
            System.IO.Stream inp = new BufferedStream(fis);

            DcmParser parser = null;
            Dataset ds = null;
            try
            {
            FFormat.LoadHeader(inp, out  ds, out parser);

            // The result is decided only when the header parse stopped at Pixel Data. Otherwise
            // UNCOMPRESS is returned.
            if (parser.ReadTag == Tags.PixelData)
            {

                imageCompression = checkImageDataStructure(ds);

            }
            }
            finally
            {
             inp.Close();
             fis.Close();
            }
            return imageCompression;
        }

        /// <summary>
        /// Check if the image data its already compressed
        /// </summary>
        /// <param name="pDs">Dataset object of the moved file</param>
        /// <returns>string 'pixelData DICOM attribute' with NOT_SUPPORTED, UNCOMPRESS, LOSSY_COMPRESSION, LOSSLESS_COMPRESSION values</returns>
        public static string checkImageDataStructure(Dataset pDs)
        {

            string resultado = NOT_SUPPORTED;
            string fmt = null;
            if (pDs != null)
            {
                if (!pDs.FileMetaInfo.IsEmpty())
                {
                    fmt = pDs.FileMetaInfo.TransferSyntaxUID;

                    // Listed JPEG, JPEG-LS and JPEG 2000 UIDs map to lossy or lossless. Any UID
                    // not listed gives NOT_SUPPORTED.
                    switch (fmt)
                    {
                        case UIDs.ImplicitVRLittleEndian:
                        case UIDs.ExplicitVRLittleEndian:
                        case UIDs.DeflatedExplicitVRLittleEndian:
                        case UIDs.ExplicitVRBigEndian:
                            resultado = UNCOMPRESS;
                            break;
                        case UIDs.JPEGBaseline:
                        case UIDs.JPEGExtended:
                        case "1.2.840.10008.1.2.4.52":
                        case "1.2.840.10008.1.2.4.53":
                        case "1.2.840.10008.1.2.4.54":
                        case "1.2.840.10008.1.2.4.55":
                        case "1.2.840.10008.1.2.4.56":
                        case "1.2.840.10008.1.2.4.81":
                        case "1.2.840.10008.1.2.4.91":
                            resultado = LOSSY_COMPRESSION;
                            break;
                        case "1.2.840.10008.1.2.4.57":
                        case "1.2.840.10008.1.2.4.58":
                        case "1.2.840.10008.1.2.4.59":
                        case "1.2.840.10008.1.2.4.60":
                        case "1.2.840.10008.1.2.4.61":
                        case "1.2.840.10008.1.2.4.62":
                        case "1.2.840.10008.1.2.4.63":
                        case "1.2.840.10008.1.2.4.64":
                        case "1.2.840.10008.1.2.4.65":
                        case "1.2.840.10008.1.2.4.66":
                        case UIDs.JPEGLossless:
                        case UIDs.JPEGLLSLossless:
                        case "1.2.840.10008.1.2.4.90":
                        case UIDs.RLELossless:
                            resultado = LOSSLESS_COMPRESSION;
                            break;
                        default:
                            resultado = NOT_SUPPORTED;
                            break;

                    }
                }
            }

            return resultado;
        }

        /// <summary>
        /// Create a MPEG-2 file or a DICOM MPEG-2 file
        /// </summary>
        /// <param name="sourceImage">String corresponding to the path of the originalFile</param>
        /// <param name="destImage">String corresponding to the path of the compressedFile</param>
        /// <param name="dicomHeader">Indicate if need to create a DICOM or a MPEG only file</param>
        public static void MPEG(string sourceImage, string destImage, bool dicomHeader)
        {

            //Create a temporal file to store the extracted frames
            string framesFile = (string)Settings.ConfigurationSettings("tempFile");
            Logator.Info("Temporal file 'framesFile' created:: " + framesFile);
            //Define a temporal file to store mpeg2 file, before create a DICOM (Apendix V - RFC)
            string tempFile = (string)Settings.ConfigurationSettings("tempFile");           
            Logator.Info("Temporal file 'tempFile' created:: " + tempFile);
            try
            {
            DateTime dtime = DateTime.Now;
            // This waits until nothing else holds the frames path open, failing after 120 seconds.
            // The loop polls with no pause between tries.
            while (CheckIfFileIsBeingUsed(framesFile))
            {
                if (((DateTime.Now - dtime).TotalSeconds >= 120))
                    throw new Exception("Deleting temporal file " + framesFile + " timed out after 2 minutes of no response");
            }
            // The path is then turned into a directory by frameExtractor, so any leftover file
            // with the same name has to be deleted first.
            File.Delete(framesFile);
            Mpeg2struct data = frameExtractor(sourceImage, framesFile);
            Logator.Info("MPEG frames extracted from " + sourceImage);

            //Execute ffmpeg.exe
            string cmd;
            // ffmpeg reads the numbered frame files through the "%d" pattern from frameExtractor
            // and writes a raw MPEG-2 elementary stream to tempFile.
            cmd = "-i \"" + data.frameName + "\" -sameq -f mpeg2video \"" + tempFile + "\"";
            ExecuteCmd(FFMPEG, cmd);
            DateTime startTime = DateTime.Now;
            // This waits up to 5 minutes for tempFile to stop being locked after ffmpeg exits.
            while (CheckIfFileIsBeingUsed(tempFile))
            {
                TimeSpan timeWatingTime = DateTime.Now - startTime;
                if (timeWatingTime.TotalSeconds >= (5 * 60))
                    throw new Exception("FFMPEG execution timed out after 5 minutes of no response");                
            }

            // An empty output means ffmpeg produced no video even though it exited normally.
            if (new FileInfo(tempFile).Length == 0)
            {
                throw new Exception("FFMPEG doesn't succeeded due to encoding troubles");                
            }
                if (dicomHeader)
                {
                    //Create the changes DS
                    Dataset changes = CreateChangesDs(data.ds);
                    string dcmFile = StoreDcmFile(sourceImage, tempFile, destImage, changes);
                    Logator.Info("DICOM+MPEG file created at " + dcmFile);
                }
                else
                {
                    File.Copy(tempFile, destImage, true);
                    Logator.Info("MPEG file created at " + destImage);
                }
           
            }
            catch (Exception e)
            {
                Logator.Error(e.Message);
                throw new Exception("Error while compressing", e);                
            }
            finally
            {
                //Delete temporal directory, if it was made
                if (Directory.Exists(framesFile)) Directory.Delete(framesFile, true);
                File.Delete(tempFile);
            }

        }

        public struct Mpeg2struct
        {
            public Dataset ds;
            public string frameName;
        }

        /// <summary>
        /// Create a dataset to replace from original one when a DICOM+MPEG file is going to be created
        /// </summary>
        /// <param name="nativeDs"></param>
        /// <returns></returns>
        public static Dataset CreateChangesDs(Dataset nativeDs)
        {
            Dataset changes = new Dataset();
            String POINTED_FRAME_TIME = "(0018,1063)";
            String POINTED_FRAME_TIME_VECTOR = "(0018,1065)";

            // These attributes describe the pixel data as 8-bit YBR_PARTIAL_420 with three
            // samples, replacing the values of the source image.
            changes.PutUS(Tags.SamplesPerPixel, 3);
            changes.PutUS(Tags.BitsAllocated, 8);
            changes.PutUS(Tags.BitsStored, 8);
            changes.PutUS(Tags.HighBit, 7);
            changes.PutCS(Tags.PhotometricInterpretation, "YBR_PARTIAL_420");
            changes.PutUS(Tags.PlanarConfiguration, 0);
            changes.PutUS(Tags.PixelRepresentation, 0);
            changes.PutUS(CINE_RATE, 25);

            //Modify Derivation Description
            string log = "{0} {1}.{2}.{3}.{4} - FFmpeg revision 10461 - {5}";
            string mpegProfile = "MPEG-2 main profile @ main level";
            string logNew = string.Format(log, Implementation.AssemblyName, Implementation.AssemblyVersion.Major, Implementation.AssemblyVersion.Minor, Implementation.AssemblyVersion.Build, Implementation.AssemblyVersion.Revision, mpegProfile);
            changes.PutST(DERIVATION_DESCRIPTION, logNew);

            //Puntero de tiempos
            string pointed = nativeDs.GetString(Tags.FrameIncrementPointer);
            // Frame Increment Pointer decides which timing attribute players read. When that
            // attribute is missing, a 40 ms default is filled in, matching the cine rate of 25
            // frames per second set above (1000 / 25 = 40).
            if (pointed == POINTED_FRAME_TIME)
            {
                if (nativeDs.GetString(FRAME_TIME) == null)
                    changes.PutDS(FRAME_TIME, 40f);
            }
            else if (pointed == POINTED_FRAME_TIME_VECTOR)
            {
                if (nativeDs.GetString(Tags.FrameTimeVector) == null)
                {
                    // The vector gets one 40 ms entry per frame, using Number of Frames. A frame
                    // count of zero makes the element at index 0 fail to exist.
                    float[] frameTimeVector = new float[(nativeDs.GetInteger(Tags.NumberOfFrames))];
                    frameTimeVector[0] = 40;
                    for (int i = 1; i < frameTimeVector.Length; i++)
                        frameTimeVector[i] = 40;
                    changes.PutDS(Tags.FrameTimeVector, frameTimeVector);
                }

            }
            else
            {
                // Any other pointer value, including a missing one, stops creation of the DICOM
                // and MPEG file.
                throw new Exception("Unknown pointed tag");
            }

            return changes;

        }

        /// <summary>
        /// Launch external processes
        /// </summary>
        /// <param name="commandName">Name of the External Program</param>
        /// <param name="commandArgs">Program Arguments</param>
        public static void ExecuteCmd(string commandName, string commandArgs)
        {
            Process p = new Process();
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.FileName = commandName;
            p.StartInfo.Arguments = commandArgs;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.RedirectStandardOutput = false;
            p.StartInfo.RedirectStandardError = false;
            try
            {
                Logator.Info(String.Format("Command :: <{0}>", commandName));
                Logator.Info(String.Format("Arguments :: <{0}>", commandArgs));
                p.Start();
            }
            catch (Exception e)
            {
                Logator.Error(String.Format("Error while executing {0}:: <{1}>", commandName, e.Message), e);
                throw;
            }

            // This waits for the tool without any timeout, and the exit code is never read.
            // Success is judged later from the output file.
            p.WaitForExit();
            p.Dispose();
        }

       /// <summary>
        /// Save a fileDicom
       /// </summary>
       /// <param name="inFile"></param>
       /// <param name="mpegImage"></param>
       /// <param name="destImage"></param>
       /// <param name="changes"></param>
        /// <returns></returns>
       public static string StoreDcmFile(string inFile, string mpegImage, string destImage, Dataset changes)
       {
           string transferSyntax;
           FileStream inFileStream = new FileStream(inFile, FileMode.Open, FileAccess.Read);
           FileStream destFileStream = new FileStream(destImage, FileMode.Create, FileAccess.Write);
           FileStream mpegFileStream = new FileStream(mpegImage, FileMode.Open, FileAccess.Read, FileShare.Read);
           Stream inputStream = null;
           Stream outputStream = null;
           Stream mpegInput = null;

           try
           {
               inputStream = new BufferedStream(inFileStream);
               DcmParser parser = null;
               Dataset ds = null;
               FFormat.LoadHeader(inputStream, out ds, out parser);
               //Check if Changes dataset is no null
               if (changes != null && changes.Size != 0)
               {
                   foreach (DcmElement e in changes)
                   {
                       ds.Put(e);
                   }
               }

               outputStream = new BufferedStream(destFileStream);
               

               // The output is always written with the MPEG-2 transfer syntax, encapsulated. Group
               // lengths are handled as the decode parameters of that syntax specify.
               transferSyntax = UIDs.MPEG2;
               DcmEncodeParam eparam = new DcmEncodeParam(DcmDecodeParam.ValueOf(transferSyntax).ByteOrder, DcmDecodeParam.ValueOf(transferSyntax).ExplicitVR, DcmDecodeParam.ValueOf(transferSyntax).Deflated, DcmDecodeParam.ValueOf(transferSyntax).Encapsulated, DcmDecodeParam.ValueOf(transferSyntax).SkipGroupLen, false, false);
               // The transfer syntax in the meta header must match the encoding of the MPEG pixel
               // data. When the input has no meta header, one is built from the SOP class and
               // instance UIDs.
               if (ds.FileMetaInfo != null)
                   ds.FileMetaInfo.PutUI(Tags.TransferSyntaxUID, UIDs.MPEG2);
               else
                   ds.FileMetaInfo = DcmObjectFactory.Instance.NewFileMetaInfo(ds.GetString(Tags.SOPClassUID), ds.GetString(Tags.SOPInstanceUID), UIDs.MPEG2);

               ds.WriteFile(outputStream, eparam);

               // PixelData
               if (parser.ReadTag == Tags.PixelData)
               {
                   mpegInput = new BufferedStream(mpegFileStream);
                   // 0xFFFFFFFF is the undefined length, which marks encapsulated pixel data that
                   // ends with a sequence delimitation item.
                   ds.WriteHeader(outputStream, eparam, parser.ReadTag, VRs.OB, -1);
                   // An empty Basic Offset Table comes first. The MPEG fragment holds the full
                   // MPEG file, padded with one zero byte to an even length where it is odd. The
                   // size is cast to int, so this assumes files below 2 GiB.
                   ds.WriteHeader(outputStream, eparam, Tags.Item, VRs.NONE, 0);
                   int mpegLength = (int)mpegInput.Length;
                   ds.WriteHeader(outputStream, eparam, Tags.Item, VRs.NONE, mpegLength + mpegLength % 2);
                   Copy(mpegInput, outputStream, mpegLength);
                   if (mpegLength % 2 != 0) outputStream.WriteByte(0);
                   ds.WriteHeader(outputStream, eparam, Tags.SeqDelimitationItem, VRs.NONE, 0);
                   ds.Clear();

               }
               inputStream.Close();
               outputStream.Close();
               if (mpegInput != null) mpegInput.Close();
               return destImage;
           }
           catch (Exception e)
           {
               Logator.Error("Exception caught", e);
               inputStream.Close();
               if (outputStream != null) outputStream.Close();
               if (mpegInput != null) mpegInput.Close();
               throw;

           }
           finally
           {
               if (inFileStream != null)
               {
                   inFileStream.Close();
               }
               if (destFileStream != null)
               {
                   destFileStream.Close();
               }
               if (mpegFileStream != null)
               {
                   mpegFileStream.Close();
               }
           }
       }

       /// <summary>
       /// Extract all available frames from a DCM and store them into specified directory
       /// </summary>
       /// <param name="inputDCMFile">Name of the source file</param>
       /// <param name="outputPath">Output directory path</param>
       /// <returns></returns>      
       public static Mpeg2struct frameExtractor(string inputDCMFile, string outputPath)
       {
           //Definition of bab extensions for each photointerpretation
           string extension;
           String  transferSyntax;
           int frameFileIndex = 0;
           bool encapsulated = false;

           //Read original file
           DirectoryInfo dir = new DirectoryInfo(outputPath);
           FileInfo file = new FileInfo(inputDCMFile);
           if (!dir.Exists)
               dir.Create();

           string newFilename = Path.Combine(dir.FullName, file.Name);

           FileStream fis = new FileStream(file.FullName, FileMode.Open, FileAccess.Read);
           Stream dis = new BufferedStream(fis);
           DcmParser parser = null;
           Dataset dataSet = null;
           FFormat.LoadHeader(dis, out dataSet, out parser);


           if (dataSet.FileMetaInfo != null)
           { transferSyntax = dataSet.FileMetaInfo.TransferSyntaxUID; }
           else
           {
               transferSyntax = UIDs.ImplicitVRLittleEndian;
               encapsulated = false;
           }
           // Only JPEG Baseline is treated as encapsulated and extracted fragment by fragment. The
           // transfer syntaxes listed next raise an exception before any output file is created.
           if (transferSyntax == UIDs.JPEGBaseline) //"1.2.840.10008.1.2.4.50"
           {
               encapsulated = true;
               extension = ".jpg";
           }
           else if ((transferSyntax == UIDs.JPEGLossless) || (transferSyntax == UIDs.JPEGLLSLossless) || (transferSyntax == UIDs.RLELossless) || (transferSyntax == UIDs.MPEG2) || (transferSyntax == UIDs.ExplicitVRBigEndian))
           {
               encapsulated = true;
               dis.Close();
               throw new Exception("Embedded data unsupported: " + UIDs.GetName(transferSyntax));
           }
           else
           {
               // Native frames are written as PGM/PPM: ".pgm" for one sample, ".ppm" otherwise.
               extension = ".pgm";

               if (dataSet.GetInteger(Tags.SamplesPerPixel) != 1)
                   extension = ".ppm";
           }

           FileStream fos = new FileStream(newFilename + "." + frameFileIndex + extension, FileMode.Create, FileAccess.Write);
           Stream outs = new BufferedStream(fos);

           try
           {
           if (encapsulated) //whether the image is compressed or not
           {
               // For encapsulated data the first item is skipped by its own length. This is the
               // offset table, not image data.
               parser.ParseHeader();
               parser.InputStream.Seek(parser.ReadLength, SeekOrigin.Current);

               //read item tag
               parser.ParseHeader();
               // Each item after the offset table is one compressed fragment, copied as is. The
               // loop ends at the first tag that is not an item, such as the sequence delimiter.
               while (parser.ReadTag == Tags.Item)
               {
                   // A fragment that begins with a JPEG SOI marker (FF D8) starts a new frame, which
                   // goes to the next numbered file; a frame's later fragments follow it in the
                   // same file. So each file holds one frame, as ffmpeg reads one image a file.
                   bool frameStart = parser.InputStream.ReadByte() == 0xFF & parser.InputStream.ReadByte() == 0xD8;
                   parser.InputStream.Seek(-2, SeekOrigin.Current);
                   if (frameStart && outs.Length != 0)
                   {
                       outs.Close();
                       fos.Close();
                       frameFileIndex++;
                       fos = new FileStream(newFilename + "." + frameFileIndex + extension, FileMode.Create, FileAccess.Write);
                       outs = new BufferedStream(fos);

                   }
                   Copy(parser.InputStream, outs, parser.ReadLength);
                   parser.ParseHeader();
               }

           }
           else
           {
               int rows = dataSet.GetInteger(Tags.Rows);
               int columns = dataSet.GetInteger(Tags.Columns);
               int samples = dataSet.GetInteger(Tags.SamplesPerPixel);
               int bits = dataSet.GetInteger(Tags.BitsAllocated);
               int frames = dataSet.GetInteger(Tags.NumberOfFrames);
               // Bytes in one uncompressed frame. Example: 512 rows x 512 columns x 16 bits x 1
               // sample / 8 = 524288 bytes. Frames are read back to back from the pixel data with
               // this length, so a wrong value shifts every later frame.
               int frameLen = rows * columns * bits * samples / 8;
               int totLen = 0;
               bool rescaleInt = false;
               bool modalityIntr = false;

               if (dataSet.Contains(Tags.RescaleIntercept))
                   rescaleInt = true;
               else
                   if (dataSet.Contains(Tags.ModalityLUTSequence))
                       modalityIntr = true;


               for (int i = 0; i < frames; i++)
               {
                   string header;
                   if (samples != 1)
                   {
                       // Builds a binary PPM header for colour samples. The max value is 2^bits -
                       // 1, so 8 bits allocated gives 255 and 16 gives 65535.
                       header = "P6\n" + columns.ToString() + " " + rows.ToString() + "\n# Created by DicomCS\n" + ((System.Math.Pow(2, bits) - 1)).ToString() + "\n";
                   }
                   else
                   { header = "P5\n" + columns.ToString() + " " + rows.ToString() + "\n# Created by DicomCS\n" + ((System.Math.Pow(2, bits) - 1)).ToString() + "\n"; }

                   System.Text.ASCIIEncoding asEncoding = new System.Text.ASCIIEncoding();
                   outs.Write(asEncoding.GetBytes(header), 0, header.Length);

                   if (rescaleInt)
                   {
                       throw new NotImplementedException("Encoding images with Rescale Intercept&Slope stills in developement phase");
                   }
                   else if (modalityIntr)
                   {
                       throw new NotImplementedException("Encoding images with Modality LUT stills in developement phase");
                   }

                   // This copies exactly one frame from the current parser position. The header
                   // written just above and this frame go into the same numbered file.
                   Copy(parser.InputStream, outs, frameLen);

                   // After each frame the current file is closed and the next numbered file is
                   // opened. That gives one file per frame, named ".0", ".1" and so on, which
                   // matches the "%d" pattern passed to ffmpeg.
                   if (outs.Length != 0)
                   {
                       outs.Close();
                       fos.Close();
                       frameFileIndex++;
                       fos = new FileStream(newFilename + "." + frameFileIndex + extension, FileMode.Create, FileAccess.Write);
                       outs = new BufferedStream(fos);
                   }
                   totLen += frameLen;

               }

               // Every frame has now been consumed. Any bytes left after the pixel data mean the
               // frame length or frame count did not match the file, so processing stops here.
               if (parser.InputStream.Position != parser.InputStream.Length)
               {
                   throw new FormatException("No more data expected after pixel data fragments");
               }
           }
           // The loop always opens one file ahead. If that last file stayed empty it is removed
           // and the counter steps back, so the numbered sequence has no empty trailing file.
           if (outs.Length == 0)
           {
               outs.Close();
               fos.Close();
               File.Delete(newFilename + "." + frameFileIndex + extension);
               frameFileIndex--;
           }

           outs.Close();
           dis.Close();

           Mpeg2struct data = new Mpeg2struct();
           // The "%d" placeholder lets ffmpeg read the numbered frame files in order, starting at
           // index 0.
           data.frameName = newFilename + ".%d" + extension;
           data.ds = dataSet;
           return data;
           }
           catch (Exception e)
           {
               Logator.Debug("Exception caught",e);
               outs.Close();
               dis.Close();
               throw;
           }
           finally
           {
               if (fis != null)
               {
                   fis.Close();
               }
               if (fos != null)
               {
                   fos.Close();
               }
           }
       }

       private static void applyRescaleInt(Dataset ds, DcmParser parser)
       {
       }

       /// <summary>
       /// Copies exactly attributeLength bytes in chunks of 128 KiB. A single short read counts as
       /// end of data and raises FileDataSourceException, even when the stream could have returned
       /// more bytes on a later call.
       /// </summary>
       private static void Copy(Stream ins, Stream outs, int attributeLength)
       {
           int bufferSize = 128 * Const.KB;
           byte[] buffer = new byte[bufferSize];

           int remain = attributeLength;
           while (remain > 0)
           {
               int toRead = Math.Min(bufferSize, remain);
               int read = ins.Read(buffer, 0, toRead);
               if (read < toRead)
               {
                   throw new FileDataSourceException("Stream shorter than expected");
               }

               outs.Write(buffer, 0, toRead);
               remain -= toRead;
           }
       }

       /// <summary>
       /// Checks whether the file is being used by another process
       /// </summary>
       /// <param name="fileName">is the filename to be checked</param>
       /// <returns>true if the file can't be opened exclusively; false otherwise</returns>
       public static bool CheckIfFileIsBeingUsed(string fileName)
       {
           FileStream fs = null;
           try
           {
               fs = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.None);
           }
           catch (FileNotFoundException)
           {
               // A file that does not exist is not being used.
               return false;
           }
           catch (IOException iOException)
           {
               Logator.Debug("Error de I/0",iOException);
               return true;
           }
           finally
           {
               if (fs != null)
               {
                   fs.Close();
               }
           }
           return false;
       }

   
      
    }
}
