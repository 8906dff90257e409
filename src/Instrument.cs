/*
 * Holds one instrument's connection and identity, and is the base for model-specific firmware
 * updaters. Both Connect overloads fill a fresh ConnectionInfo, either VISA by resource descriptor
 * or raw sockets by hostname or IP, and then run IDNHandshake. IDNHandshake opens a new IO, clears
 * the device, and fills the identity and LAN fields from SCPI queries. RefreshInfo re-reads the
 * LAN settings over that same io, so a handshake must have completed first. Subclasses supply
 * revision comparison and the three update paths, and report progress through StatusDelegate.
 */
using System;

namespace Keysight.FWUpdate
{
    abstract class Instrument
    {
        public string company; 
        public string model; 
        public string serial; 
        public string fwRev; 
        public string macAddress; 
        public System.Net.IPAddress ipAddress;
        public System.Net.IPAddress subnetMask;
        public System.Net.IPAddress gateway;
        public System.Net.IPAddress dns;
        public string dhcp;
        public int outputState = 0;
        public string idnString;
        public string UsbFolder { get; set; } = "";
        public FWUpdate.DelegateStatus StatusDelegate { get; set; }
        public bool supportsUSB = true;
        public bool supportsGPIB = true;
        public bool supportsLAN = true;
        public bool ableToUpdateViaFrontUSB = false;
        public bool RebootsAfterUpdate = true;
        public IHeader Header;
        int timeoutMS = 10000;
        int connectTimeoutMS = 15000;
        public IO io; 
        public ConnectionInfo info;

        public int TimeoutMS
        {
            get
            {
                return timeoutMS;
            }
            set
            {
                // Negative values are dropped without error, and zero is accepted. The new value
                // reaches the connection only at the next IDNHandshake, which copies it into info.
                if (value >= 0)
                {
                    timeoutMS = value;
                }
            }
        }

        public string Connect(string rDescrip)
        {
            info = new ConnectionInfo();
            info.ConnectTimeoutMS = connectTimeoutMS;
            info.ReceiveTimeoutMS = timeoutMS;
            info.ResourceDescriptor = rDescrip;
            info.Library = IOLibrary.VISA;
            
            return IDNHandshake();
        }

        /// <summary>
        /// Unlike the VISA overload, this sets no timeouts; IDNHandshake fills them in for both
        /// paths.
        /// </summary>
        public string Connect(TCPIPPreference ioPref, string address)
        {
            info = new ConnectionInfo();
            info.Library = IOLibrary.Sockets;
            if (ioPref == TCPIPPreference.Hostname)
            {
                info.Hostname = address;
            }
            else
            {
                info.IP = address;
            }
            info.TCPIPPreference = ioPref;
            return IDNHandshake();
        }

        public string IDNHandshake()
        {
            //disconnect if we already have a connection
            if (io != null)
            {
                // Only a connected io is closed; an unconnected one is simply replaced below.
                if (io.IsConnected)
                {
                    io.Close();
                }
            }

            io = new IO();
            //Connect to the instrument and get the *idn? response.  This is our test of the connection
            info.ConnectTimeoutMS = connectTimeoutMS;
            // These are set on every handshake, so a TimeoutMS change made after Connect takes
            // effect when IDNHandshake is called again.
            info.ReceiveTimeoutMS = timeoutMS;
            io.Connect(info);

            io.DeviceClear();

            idnString = io.Query("*IDN?");
            if (string.IsNullOrWhiteSpace(idnString))
            {
                throw new Exception("Invalid identification string returned from instrument");
            }

            // A reply needs at least four comma-separated fields: company, model, serial and
            // revision. Any extra fields are ignored. A blank or shorter reply throws before any
            // field is assigned.
            string[] ary = idnString.Split(',');
            if (ary.Length < 4)
            {
                throw new Exception("Invalid identification string returned from instrument");
            }

            company = ary[0];
            model = ary[1];
            serial = ary[2];
            // Only the part before the first hyphen is kept as the revision, so a fourth field of
            // "2.05-1.3" gives fwRev "2.05".
            if (ary[3].Contains("-"))
            {
                fwRev = ary[3].Split('-')[0];
            }
            else
            {
                fwRev = ary[3];
            }
            macAddress = io.Query("SYSTem:COMMunicate:LAN:MAC?");
            // Quotes are removed before parsing. A reply that is still not an address makes
            // IPAddress.Parse throw, and the identity fields already set by this handshake are
            // left in place.
            ipAddress = System.Net.IPAddress.Parse(io.Query("SYSTem:COMMunicate:LAN:IPADdress?").Replace("\"", ""));
            subnetMask = System.Net.IPAddress.Parse(io.Query("SYSTem:COMMunicate:LAN:SMASK?").Replace("\"", ""));
            gateway = System.Net.IPAddress.Parse(io.Query("SYSTem:COMMunicate:LAN:GATEway?").Replace("\"", ""));
            dns = System.Net.IPAddress.Parse(io.Query("SYSTem:COMMunicate:LAN:DNS?").Replace("\"", ""));
            dhcp = io.Query("SYSTem:COMMunicate:LAN:DHCP?");
            // Convert.ToInt32 throws on a non-numeric reply, so the handshake can fail on this
            // last query after every other field has been filled.
            outputState = Convert.ToInt32(io.Query("OUTPut?"));
            return model;
        }

        public void RefreshInfo()
        {
            ipAddress = System.Net.IPAddress.Parse(io.Query("SYSTem:COMMunicate:LAN:IPADdress?").Replace("\"", ""));
            subnetMask = System.Net.IPAddress.Parse(io.Query("SYSTem:COMMunicate:LAN:SMASK?").Replace("\"", ""));
            gateway = System.Net.IPAddress.Parse(io.Query("SYSTem:COMMunicate:LAN:GATEway?").Replace("\"", ""));
            dns = System.Net.IPAddress.Parse(io.Query("SYSTem:COMMunicate:LAN:DNS?").Replace("\"", ""));
            dhcp = io.Query("SYSTem:COMMunicate:LAN:DHCP?");
        }

        public override string ToString()
        {
            return (company + " " + model + " (" + serial + ")");
        }

        public abstract int CompareRev(string oldRev, string newRev, string idnString);

        public virtual string getImageFileName()
        {
            return "Nk.bin";
        }
        public abstract void UpdateViaLAN(string BuildXmlPath, string NkPath);
        public abstract void UpdateViaVISA();
        public abstract void UpdateViaUSBFOLDER(string usbPath);
    }
}
