using System;
using System.IO;
using System.Collections.Generic;

namespace Keysight.FWUpdate
{
    /// <summary>
    /// Parser for the text firmware package: lines of the form %key=value, where the first line
    /// must give headerlength.
    /// </summary>
    class Header : IHeader
    {
        //member variables
        public List<string> models { get; set; }
        public int headerLength;
        public string imageAddress;
        public string imageChecksum;
        public string imageRev { get; set; }
        public int imageSize;
        public string imageType { get; set; }
        public int maxBlockSize;
        public string revsNotSupported;
        public string supportedIO;
        public bool supportsUSB { get; set; } = false;
        public bool supportsGPIB { get; set; } = false;
        public bool supportsLAN { get; set; } = false;
        public string updateMethod;
        public string utilityRev;
        public string updateDescription;

        //public member variables
        public double trueSize;
        public double caspreSize;
        public int numBlocks;

        public FileInfo f;
        public TextReader trForHeader;
        public TextReader trForWrite;

        //constructor
        public Header()
        {
            models = new List<string>();
        }

        //methods

        /// <summary>
        /// Parses a header line
        /// </summary>
        /// <param name="line"></param>
        private void ParseLine(string line)
        {
            try
            {
                // Every bad line is caught below and only written to the console, so a broken
                // header line is skipped, not fatal.
                if (line.Length == 0)
                {
                    throw new Exception("Header line is empty");
                }
                //check to see if the first element of the line is '%'
                else if (line[0] != '%')
                {
                    throw new Exception("Not a valid header line.");
                }

                //make variable to store string before '='
                string beforeEquals;
                //make variable to store string after '='
                string afterEquals;

                //goal: set before and after string
                //get position of '=' (equals sign)
                int position = line.IndexOf('=');
                //get beginning of the line without the % sign (through 'equal sign')
                beforeEquals = line.Substring(1, position - 1);
                //get the end of the line (after the 'equals sign')
                afterEquals = line.Substring(position + 1, (line.Length - position - 1));

                switch (beforeEquals)
                {
                    case "headerlength":
                        // int.Parse throws on text that is not a number; the catch then leaves the
                        // field at 0.
                        headerLength = int.Parse(afterEquals);
                        break;
                    case "imageaddress":
                        imageAddress = afterEquals;
                        break;
                    case "imagechecksum":
                        imageChecksum = afterEquals;
                        break;
                    case "imagerev":
                        imageRev = afterEquals;
                        break;
                    case "imagesize":
                        imageSize = int.Parse(afterEquals);
                        break;
                    case "imagetype":
                        imageType = afterEquals;
                        break;
                    case "maxblocksize":
                        maxBlockSize = int.Parse(afterEquals);
                        break;
                    case "model":
                        models.Add(afterEquals);
                        break;
                    case "revsnotsupported":
                        revsNotSupported = afterEquals;
                        break;
                    case "supportedio":
                        supportedIO = afterEquals;
                        // These checks are case sensitive; "USB" would not set supportsUSB.
                        supportsUSB = afterEquals.Contains("usb");
                        supportsLAN = afterEquals.Contains("lan");
                        supportsGPIB = afterEquals.Contains("gpib");
                        break;
                    case "updatemethod":
                        updateMethod = afterEquals;
                        break;
                    case "utilityrev":
                        utilityRev = afterEquals;
                        break;
                    case "updatedescription":
                        updateDescription = afterEquals;
                        break;
                    default:
                        // An unknown key is only logged, so new keys in a package do not stop
                        // loading.
                        throw new Exception("Unkown header line: " + line);
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }


        /// <summary>
        /// Loads the given firmware file
        /// </summary>
        /// <param name="fileAddress">Path to firmware file</param>
        /// <param name="BuildXmlPath">Unused</param>
        /// <param name="NkPath">Unused</param>
        /// <returns></returns>
        public bool LoadFile(string fileAddress, string BuildXmlPath, string NkPath)
        {
            //Try to instantiate the file
            try
            {
                f = new FileInfo(fileAddress);
                trForHeader = File.OpenText(f.ToString());
            }
            catch (Exception ex)
            {
                //Check for null first
                if (trForHeader != null)
                {
                    //Dispose
                    trForHeader.Dispose();
                    trForHeader.Close();
                    trForHeader = null;
                }
                throw ex;
            }

            //ParseLine Header Length
            this.ParseLine(trForHeader.ReadLine());

            //Check header length
            try
            {
                if (headerLength <= 0)
                {
                    throw new Exception("Invalid firmware update header length. Please check firmware file.");
                }
            }
            catch (Exception ex)
            {
                //Check for null first
                if (trForHeader != null)
                {
                    //Dispose
                    trForHeader.Dispose();
                    trForHeader.Close();
                    trForHeader = null;
                }
                throw ex; 
            }

            //ParseLine the rest of the header to set all the information
            for (int i = 0; i < headerLength - 1; ++i)
            {
                this.ParseLine(trForHeader.ReadLine());
            }

            //Get the full size of the file for comparison
            trueSize = f.Length;
            //Save off the size of the file for comparison of what should be sent
            caspreSize = this.GetCaspreSize(trForHeader);

            // A block size of 0 or less leaves numBlocks unset and avoids dividing by zero.
            if (maxBlockSize > 0)
            {
                //get # of blocks
                numBlocks = (int)Math.Ceiling((trueSize / maxBlockSize));
            }

            // Once we have the filesizes/etc. we can simply dispose of all of the file streams
            trForHeader.Dispose();
            trForHeader.Close();

            //everything worked
            return true;
        }
        /// <summary>
        /// Get header description
        /// </summary>
        /// <returns>Base header description</returns>
        public string DescriptionString()
        {
            // Only the imageType "instrument" is called a backup update; any other value,
            // including none, is called full.
            return "Supported update methods: " + supportedIO + "\r\nUpdate size: " + trueSize.ToString() + "bytes\r\nType: " +(imageType != "instrument" ? "Full firmware update" : "Backup firmware update")+ "\r\n";
        }
        private int GetCaspreSize(TextReader tr)
        {
            int count = 0;
            //mark the first image character so we can return there
            StreamReader sr = (StreamReader)tr;
            // The base stream position marks the buffered read point, not exactly the first image
            // character.
            int firstImageCharacter = (int)sr.BaseStream.Position;
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                // Each line counts its length plus one for the break; with CRLF endings the count
                // comes out one smaller per line than the byte count.
                count += line.Length + 1; //+1 is for the line break
            }

            sr.BaseStream.Position = firstImageCharacter;
            // This also closes the reader held in trForHeader, which LoadFile disposes again
            // afterwards.
            sr.Dispose();
            sr.Close();

            //Need to reinitilize after the io by setting trForWrite to the image again before setting the caspre file in the data transport
            trForWrite = File.OpenText(f.ToString());
            // trForWrite is reopened and moved past headerLength lines so it starts at the image
            // data.
            for (int i = 0; i < this.headerLength; ++i)
            {
                trForWrite.ReadLine();
            }

            return count;
        }
    }
}
