/*
 * Reads a UPD package's XML description, collecting its model names, firmware version, description
 * and other fields, and renames the unpacked image to the extension the XML declares.
 * FWUpdate.ProcessFirmwareFile passes the build.xml path as both fileName and BuildXmlPath, calls
 * LoadFile, then reads nkPath to locate the image. On any failure the reader is closed and the
 * exception is thrown again, so nkPath is left unset.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace Keysight.FWUpdate
{
    class Header2 : IHeader
    {
        /* Member variables */
        public List<string> models { get; set; }
        public string imageRev { get; set; }
        /// <summary>
        /// Raw text of the whole description file, kept alongside the parsed fields.
        /// </summary>
        public string fullXmlFile;
        public string imageType { get; set; }
        private string description;
        private string manufacturer;
        private string date;
        private string fwUpdateDefinition;
        private string md5Hash;
        /// <summary>
        /// Path of the image once LoadFile has given it the declared extension
        /// </summary>
        public string nkPath;

        //Constructor
        public Header2()
        {
            models = new List<string>();
        }

        //methods
        /// <summary>
        /// Loads the given firmware file
        /// </summary>
        /// <param name="fileName">Path to firmware description file</param>
        /// <param name="BuildXmlPath">Path to build.xml, read in full</param>
        /// <param name="NkPath">Path to the image file, renamed to the image extension</param>
        /// <returns></returns>
        public bool LoadFile(string fileName, string BuildXmlPath, string NkPath)
        {
            //Try to instantiate the file
            XmlReader reader = null;
            try
            {
                // This reads BuildXmlPath, while the parse below reads fileName; in FWUpdate both
                // arguments are the same path.
                fullXmlFile = File.ReadAllText(BuildXmlPath);
                //Instantiate
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                readerSettings.IgnoreComments = true;
                readerSettings.IgnoreWhitespace = true;

                reader = XmlReader.Create(fileName, readerSettings);

                readerSettings.CloseInput = true;
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.Name)
                        {
                            case "model":
                                // Read moves to the element's text node. For an empty element it
                                // lands on the end tag instead, whose Value is an empty string.
                                reader.Read();
                                models.Add(reader.Value);
                                break;
                            case "fwversion":
                                reader.Read();
                                imageRev = reader.Value;
                                break;
                            case "description":
                                reader.Read();
                                description = reader.Value;
                                break;
                            case "date":
                                reader.Read();
                                date = reader.Value;
                                break;
                            case "FwUpdateDefinition":
                                // Takes the first attribute by position, whatever its name; an
                                // element with no attributes throws here.
                                fwUpdateDefinition = reader.GetAttribute(0);
                                break;
                            case "md5hash":
                                reader.Read();
                                md5Hash = reader.Value;
                                break;
                            case "manufacturer":
                                reader.Read();
                                manufacturer = reader.Value;
                                break;
                            case "ImageExtension":
                                reader.Read();
                                // The first argument of File.Move is evaluated before the
                                // assignment, so the old path is the source and NkPath becomes the
                                // destination. Replace changes every ".bin" in the path, for
                                // example ".../nk.bin" with ".hth" gives ".../nk.hth".
                                string extension = reader.Value;
                                //Move to the correct file extention
                                File.Move(NkPath, NkPath = NkPath.Replace(".bin", extension));
                                break;
                        }
                    }
                }
                reader.Close();
                reader = null;
                // Set only once the whole file has been read, so a rename made earlier is
                // reflected even if it came before the model elements.
                nkPath = NkPath;
            }
            catch (Exception ex)
            {
                //Check for null first
                if (reader != null)
                {
                    //Dispose
                    reader.Close();
                    reader = null;
                }
                throw ex;
            }
            return true;
        }
        public string DescriptionString()
        {
            // This is null when the file had no description element.
            return description;
        }
    }
}
