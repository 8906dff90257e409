using System;

namespace Keysight.FWUpdate
{
    /// <summary>
    /// Handles the two models mapped to it in InstrumentDictionary. Its lock check means update
    /// permission, not calibration.
    /// </summary>
    class TitanPv : WinCEBase
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public TitanPv()
        {
            //Set support flags
            supportsGPIB = true;
            supportsLAN = true;
            supportsUSB = true;
        }

        /// <summary>
        /// Returns the message telling the user why you can't update
        /// </summary>
        /// <returns>Error message</returns>
        public override string GetCalLockedMessage()
        {
            return "Unable to update firmware. The update security feature is enabled and you are not logged in as Admin.\n\nPlease login as Admin from the instruments front panel.";
        }

        /// <summary>
        /// Is the instrument unlocked or locked
        /// </summary>
        /// <returns>True if locked, False if unlocked</returns>
        public override bool IsCalLocked()
        {
            string result = this.io.Query("DIAG:UPD:ENAB?");

            // Only an exact "1" means updating is enabled; any other answer, including one with
            // whitespace, counts as locked.
            if (result == "1") { return false; }
            return true;
        }

        /// <summary>
        /// Unlock instrument for updating
        /// </summary>
        /// <param name="password">Password to use</param>
        /// <returns>SCPI command</returns>
        public override string getCalUnlockSCPI(string password)
        {
            return "CALibrate:STATe ON," + password;
        }

        /// <summary>
        /// Compares firmware revs
        /// </summary>
        /// <param name="oldRev">Instrument rev</param>
        /// <param name="newRev">New FW</param>
        /// <param name="idnString">IDN string to base off of</param>
        /// <returns></returns>
        public override int CompareRev(string oldRev, string newRev, string idnString)
        {
            //Drop a leading zero that is not followed by '.'
            if (oldRev.Length > 1 && oldRev[0] == '0' && oldRev[1] != '.')
            {
                oldRev = oldRev.Substring(1);
            }

            // Dotted numbers compare as versions, so "10.0" is after "9.0"; any other form as text.
            Version newVersion, oldVersion;
            if (Version.TryParse(newRev, out newVersion) && Version.TryParse(oldRev, out oldVersion)) { return newVersion.CompareTo(oldVersion); }
            return String.Compare(newRev, oldRev, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Filename to write out
        /// </summary>
        /// <returns></returns>
        public override string getImageFileName()
        {
            return "Nk.hth";
        }

        /// <summary>
        /// Lock the instrument (not used)
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        public override string getCalLockSCPI(string password)
        {
            return "";
        }
    }

    /// <summary>
    /// Connection settings; timeouts default to 5000 ms and the port defaults to 5025.
    /// </summary>
    class ConnectionInfo
    {
        // private members
        private IOLibrary library;                     // i/o library to use
        private string resourceDescriptor;          // VISA resource descriptor
        private TCPIPPreference tcpipPreference;      // preferred TCPIP connection type
        private string hostname;                        // hostname (if hostname is preferred TCPIP connection type)
        private string ip;                              // IP address (if IP address is preferred TCPIP connection type)
        private int port;                               // port number (default = 5025)

        /// <summary>
        /// Default constructor
        /// </summary>
        public ConnectionInfo()
        {
            //Default to 5 sec connection timeout
            ConnectTimeoutMS = 5000;
            //Default to 5 sec receive timeout
            ReceiveTimeoutMS = 5000;
            // default port is 5025
            port = 5025;
        }

        /// <summary>
        /// Timeout value in milliseconds to use when connecting to the instrument
        /// </summary>
        public int ConnectTimeoutMS;

        /// <summary>
        /// Timeout value in milliseconds to use when receiving from the instrument
        /// </summary>
        public int ReceiveTimeoutMS;


        /// <summary>
        /// Library
        /// </summary>
        public IOLibrary Library
        {
            get { return library; }
            set { library = value; }
        }
        /// <summary>
        /// ResourceDescriptor
        /// </summary>
        public string ResourceDescriptor
        {
            get { return resourceDescriptor; }
            set { resourceDescriptor = value; }
        }
        /// <summary>
        /// TCPIPPreference
        /// </summary>
        public TCPIPPreference TCPIPPreference
        {
            get { return tcpipPreference; }
            set { tcpipPreference = value; }
        }
        /// <summary>
        /// Hostname
        /// </summary>
        public string Hostname
        {
            get { return hostname; }
            set { hostname = value; }
        }
        /// <summary>
        /// IP
        /// </summary>
        public string IP
        {
            get { return ip; }
            set { ip = value; }
        }
        /// <summary>
        /// Port
        /// </summary>
        public int Port
        {
            get { return port; }
            set { port = value; }
        }
    }	// ConnectionInfo
}
