/*
 * Splits an update package into two files. The first 8 bytes give a length, that many raw bytes go
 * to the build description path, and the rest of the package is gunzipped into the NK path. The
 * reader and the gzip stream share one file stream. The length read and the raw copy must run
 * first, because they move its position to the start of the gzip data.
 */
using System.IO;
using System.IO.Compression;

namespace Keysight.FWUpdate {
    static class UnzipUPD {
        public static void doUnzip(string filename, string NkPath, string BuildXmlPath) {
            FileStream compressedFileStream = null;
            FileStream buildXmlFileStream = null;
            FileStream nkFileStream = null;
            BinaryReader binReader = null;
            GZipStream gzStream = null;

            try {

                compressedFileStream = new FileStream(filename, FileMode.Open, FileAccess.Read);
                buildXmlFileStream = new FileStream(BuildXmlPath, FileMode.Create, FileAccess.Write);
                nkFileStream = new FileStream(NkPath, FileMode.Create, FileAccess.Write);

                binReader = new BinaryReader(compressedFileStream);

                // Create a Gzipstream object
                gzStream = new GZipStream(compressedFileStream, CompressionMode.Decompress, true);

                // BinaryReader reads this little-endian; e.g. a value of 1200 sends bytes 8–1207
                // to the build description and gunzips from offset 1208.
                long binaryBlockSize = binReader.ReadInt64();
                WriteToFile(compressedFileStream, buildXmlFileStream, binaryBlockSize);

                int gzBytesRead;
                byte[] gzBuffer = new byte[32768];
                do {
                    // The loop ends when Read returns 0 at the end of the gzip data.
                    gzBytesRead = gzStream.Read(gzBuffer, 0, gzBuffer.Length);
                    nkFileStream.Write(gzBuffer, 0, gzBytesRead);
                } while (gzBytesRead != 0);
            }
            finally {
                // Null checks cover a failure partway through setup; e.g. if BuildXmlPath cannot
                // be created, only the package stream is open.
                if (binReader != null) binReader.Close();
                if (gzStream != null) {
                    gzStream.Dispose();
                    gzStream.Close();
                }
                if (compressedFileStream != null) {
                    compressedFileStream.Dispose();
                    compressedFileStream.Close();
                }
                if (buildXmlFileStream != null) {
                    buildXmlFileStream.Dispose();
                    buildXmlFileStream.Close();
                }
                if (nkFileStream != null) {
                    nkFileStream.Dispose();
                    nkFileStream.Close();
                }
            }
        }

        private static void WriteToFile(FileStream sourceStream, FileStream destStream, long length) {
            int bytesCount = 0;
            // Checked before allocating; e.g. length 2000 at position 8 in a 1000-byte package
            // throws.
            if (length < 0 || length > sourceStream.Length - sourceStream.Position) {
                throw new InvalidDataException("Build description block size exceeds the package size.");
            }
            byte[] data = new byte[length];
            // Read may return fewer bytes than asked, so the copy repeats until the total reaches
            // length.
            while (bytesCount < length) {
                int read = sourceStream.Read(data, 0, (int)(length - bytesCount));
                bytesCount = bytesCount + read;
                destStream.Write(data, 0, read);
            }
        }
    }
}
