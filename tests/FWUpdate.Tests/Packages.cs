/*
 * Writes firmware packages for the tests into a folder of its own under the temp path, named with
 * a new Guid so that separate instances never share files. Dispose deletes the folder and all in
 * it. BuildXml gives the build.xml text that Upd packs and the InstrumentStandIn later reads for
 * fwversion and md5hash. Image gives repeatable bytes from a seed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Keysight.FWUpdate.Tests
{
    /// <summary>
    /// Writes firmware packages in a temporary folder of its own, removed on Dispose.
    /// </summary>
    public class Packages : IDisposable
    {
        /// <summary>
        /// Created when the instance is built, so every path below can be written at once.
        /// </summary>
        public string Dir { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fwupdate-" + Guid.NewGuid())).FullName;

        /// <summary>
        /// extra is inserted as raw XML before &lt;/build&gt;, for example an md5hash or
        /// ImageExtension element.
        /// </summary>
        public static string BuildXml(string rev, string extra, params string[] models)
        {
            var xml = new StringBuilder("<?xml version=\"1.0\"?>\n<build>\n  <models>");
            foreach (string model in models) { xml.Append("<model>").Append(model).Append("</model>"); }
            xml.Append("</models>\n  <fwversion>").Append(rev).Append("</fwversion>\n");
            xml.Append("  <description>Firmware ").Append(rev).Append("</description>\n").Append(extra).Append("</build>\n");
            return xml.ToString();
        }

        /// <summary>
        /// An 8-byte little-endian length, the build.xml bytes, then a gzip stream of the image.
        /// </summary>
        public string Upd(string name, string buildXml, byte[] image, long? lengthField = null)
        {
            string path = Path.Combine(Dir, name);
            byte[] xml = Encoding.UTF8.GetBytes(buildXml);
            using (var file = File.Create(path))
            {
                // leaveOpen is true so the file stays open for the gzip part that follows.
                using (var writer = new BinaryWriter(file, Encoding.UTF8, true))
                {
                    // xml.Length widens to long, so BinaryWriter always writes 8 little-endian
                    // bytes. A test can pass lengthField to write a wrong length.
                    writer.Write(lengthField ?? xml.Length);
                    writer.Write(xml);
                }
                using (var gzip = new GZipStream(file, CompressionLevel.Optimal))
                {
                    gzip.Write(image, 0, image.Length);
                }
            }
            return path;
        }

        public string Upd(string rev, params string[] models) =>
            Upd("fw-" + rev + ".upd", BuildXml(rev, "", models), Image(rev));

        /// <summary>
        /// Repeats the 12-byte line "image 2.0.0\n" 5000 times for seed 2.0.0, giving 60000 bytes;
        /// the same seed always gives the same bytes.
        /// </summary>
        public static byte[] Image(string seed) => Encoding.ASCII.GetBytes(string.Concat(System.Linq.Enumerable.Repeat("image " + seed + "\n", 5000)));

        public string Xs(string name, string rev, params string[] models)
        {
            // Counts the header lines: this one, one per model, and imagerev, imagetype and
            // supportedio. Two models give 6.
            var text = new StringBuilder("%headerlength=" + (models.Length + 4) + "\n");
            foreach (string model in models) { text.Append("%model=").Append(model).Append('\n'); }
            text.Append("%imagerev=").Append(rev).Append("\n%imagetype=full\n%supportedio=lan,usb\n");
            // Two data lines follow the header.
            text.Append("0001020304\n0506070809\n");
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, text.ToString());
            return path;
        }

        /// <summary>
        /// Recursive, so every package written is removed with the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(Dir, true);
    }
}
