/*
 * Writes a DICOM dataset to a stream in a chosen transfer syntax, copying pixel data directly from
 * a parser instead of holding it in memory. The constructor pairs a dataset, parsed up to Pixel
 * Data, with the parser that stopped there. WriteTo writes that dataset, then re-encodes the pixel
 * header and copies either the encapsulated fragments or the native value. Finally it parses and
 * writes whatever follows Pixel Data. Copy moves an exact byte count in bounded chunks.
 */
using System;
using System.IO;
using RenbeBex;
using RenbeBex.net;
using RenbeBex.data;

namespace RenbeBex.scu
{

    public class FileDataSource : DataSourceI
    {
        private Dataset ds;
        private DcmParser parser;

        /// <summary>
        /// The parser's ReadTag, ReadVR and ReadLength must still describe the header it stopped
        /// at; WriteTo advances the parser and clears ds, so both objects change state.
        /// </summary>
        public FileDataSource(Dataset ds, DcmParser parser)
        {
            this.ds = ds;
            this.parser = parser;
        }

        public void WriteTo(Stream outs, String tsUID)
        {
            // The transfer syntax UID fixes the output encoding and, through Encapsulated, whether
            // pixel data is written as item fragments.
            DcmEncodeParam encParam = RenbeBex.data.DcmDecodeParam.ValueOf(tsUID);
            ds.WriteDataset(outs, encParam);
            // When parsing did not stop at Pixel Data, the dataset alone is written.
            if (parser.ReadTag == Tags.PixelData)
            {
                // write pixel attribute
                DcmDecodeParam decParam = parser.DcmDecodeParam;
                ds.WriteHeader(outs, encParam, parser.ReadTag, parser.ReadVR,
                        parser.ReadLength);
                if (encParam.Encapsulated)
                {
                    // copy encapsulated data fragments
                    parser.ParseHeader();
                    // Each Item header is rewritten and its ReadLength bytes copied unchanged,
                    // until the first tag that is not an Item.
                    while (parser.ReadTag == Tags.Item)
                    {
                        ds.WriteHeader(outs, encParam, parser.ReadTag, 
                                parser.ReadVR, parser.ReadLength);
                        Copy(parser.InputStream, outs, parser.ReadLength);
                        parser.ParseHeader();
                    }
                    // The fragment list must end with a Sequence Delimitation Item of length zero;
                    // anything else throws.
                    if (parser.ReadTag != Tags.SeqDelimitationItem)
                    {
                        throw new System.ArgumentException("Unexpected Tag");
                    }
                    if (parser.ReadLength != 0)
                    {
                        throw new InvalidOperationException(
                            "ReadLength value differs from zero");
                    }

                    ds.WriteHeader(outs, encParam, Tags.SeqDelimitationItem, 
                            VRs.NONE, parser.ReadLength);
                } else
                {
                    // copy native pixel data
                    Copy(parser.InputStream, outs, parser.ReadLength);
                }
                
                // write tags after pixel attribute
                ds.Clear();
                // ds was cleared first so the attributes before Pixel Data are not written twice;
                // the trailing ones are parsed with the input's decode parameters saved before the
                // copy.
                parser.ParseDataset(decParam, 0);
                ds.WriteDataset(outs, encParam);
            }
        }

        /// <summary>
        /// Example: 300000 bytes copy as 131072, 131072 and 37856; a zero length copies nothing.
        /// </summary>
        private static void Copy(Stream ins, Stream outs, int attributeLength)
        {
            int MAX_CHUNK_SIZE = 128 * 1024;
            byte[] chBuffer = new byte[MAX_CHUNK_SIZE];
            int cPendingBytes = attributeLength;
            while (cPendingBytes > 0)
            {
                int cRestToRead = Math.Min(MAX_CHUNK_SIZE, cPendingBytes);
                int cReaded = ins.Read(chBuffer, 0, cRestToRead);
                outs.Write(chBuffer, 0, cReaded);
                // emtpy data fragments must not cause a FileDataSourceException
                if (cReaded < cRestToRead)
                {
                    // Any read that returns fewer bytes than asked throws, after the bytes it did
                    // return were written.
                    throw new FileDataSourceException("Unexpected Stream length");
                }
                cPendingBytes -= cReaded;
            }
        }
    }
}
