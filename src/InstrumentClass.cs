/*
 * Provides bindable records for an instrument and a firmware file. InstrumentInfo pairs each
 * read-only network value, set only inside the assembly, with an Editable string whose setter
 * raises PropertyChanged. CheckIfUserChangedSettings compares the two sets to tell whether any
 * edits were made. Setting DHCPEditable also flips IsEnabled, so edit fields can follow the DHCP
 * state. FirmwareFile only holds a firmware file's metadata, with non-null defaults.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Keysight.FWUpdate
{
    public class InstrumentInfo : INotifyPropertyChanged
    {
        private string _ipAddressEditable;
        private string _subnetMaskEditable;
        private string _gatewayEditable;
        private string _dnsEditable;
        private string _dhcpEditable;
        private string _firmwareRevision;
        private bool _isEnabled;


        public  string Company { get; internal set; }

        public  string ModelNumber { get; internal set; }

        public  string SerialNumber { get; internal set; }

        public  string FirmwareRevision
        {
            get
            { return _firmwareRevision; }

            set
            {
                _firmwareRevision = value;
                // Every setter here raises PropertyChanged on each assignment, even when the value
                // is unchanged, and names the property explicitly.
                OnPropertyChanged("FirmwareRevision");
            }
        }

        public  System.Net.IPAddress IpAddress { get; internal set; }

        public string IpAddressEditable
        {
            get
            {
                return _ipAddressEditable;
            }
            set
            {
                _ipAddressEditable = value;
                OnPropertyChanged("IpAddressEditable");
            }
        }

        public  System.Net.IPAddress SubnetMask { get; internal set; }

        public string SubnetMaskEditable
        {
            get
            {
                return _subnetMaskEditable;
            }
            set
            {
                _subnetMaskEditable = value;
                OnPropertyChanged("SubnetMaskEditable");
            }
        }

        public  System.Net.IPAddress Gateway { get; internal set; }

        public string GatewayEditable
        {
            get
            {
                return _gatewayEditable;
            }
            set
            {
                _gatewayEditable = value;
                OnPropertyChanged("GatewayEditable");
            }
        }

        public  string MacAddress { get; internal set; }
        public  string DHCP { get; internal set; }
        public  System.Net.IPAddress DNS { get; internal set; }

        public  int OutputState { get; internal set; }

        public string DNSEditable
        {
            get
            {
                return _dnsEditable;
            }
            set
            {
                _dnsEditable = value;
                OnPropertyChanged("DNSEditable");
            }
        }

        public string DHCPEditable
        {
            get
            {
                return _dhcpEditable;
            }
            set
            {
                _dhcpEditable = value;
                // Only the exact text "1" disables; "0", "", null or any other text enables.
                // IsEnabled raises its own event before the DHCPEditable notification below.
                if (DHCPEditable == "1")      //disable if dhcp = 1
                {
                    IsEnabled = false;
                }
                else
                {
                    IsEnabled = true;
                }
                OnPropertyChanged("DHCPEditable");
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public bool RebootsAfterUpdate { get; internal set; } = true;

        public InstrumentInfo()
        {
            Company = "";
            ModelNumber = "";
            SerialNumber = "";
            FirmwareRevision = "";
            IpAddress = null;
            SubnetMask = null;
            Gateway = null;
            MacAddress = "";
            DHCP = "";
            DNS = null;
            // Starts at -1 rather than 0, so a zero copied in later differs from the initial
            // value.
            OutputState = -1;
            RebootsAfterUpdate = true;
            IsValid = false;
            // The Editable addresses start as null rather than "" so they match the null read-only
            // values under the ?. comparisons in CheckIfUserChangedSettings.
            IpAddressEditable = null;
            SubnetMaskEditable = null;
            GatewayEditable = null;
            DNSEditable = null;
            // DHCPEditable starts as "" to match DHCP, so a new object reports no user change.
            // This assignment also runs the setter, which leaves IsEnabled true.
            DHCPEditable = "";
        }

        public override string ToString()
        {
            return string.Format("{0} {1} ({2})", Company, ModelNumber, SerialNumber);
        }

        /// <summary>
        /// Only code within the assembly can set or read this; both the initializer and the
        /// constructor leave it false.
        /// </summary>
        internal bool IsValid { get; set; } = false;

        public bool CheckIfUserChangedSettings()
        {
            // The comparison is done on text. Two null values count as equal, but a null read-only
            // address against an empty Editable string counts as a change. Because the address's
            // ToString form is compared, an equivalent address typed differently, such as with
            // leading zeros, also counts as a change. Any one differing pair returns true.
            if ((IpAddress?.ToString() != IpAddressEditable) || (SubnetMask?.ToString() != SubnetMaskEditable) || (Gateway?.ToString() != GatewayEditable) || (DNS?.ToString() != DNSEditable) || (DHCP != DHCPEditable))
            {
                return true;
            }
            return false;
        }

        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                _isEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyname = "")
        {
            // With no subscribers the event is null and nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyname));
        }
    }

    /// <summary>
    /// This class represents a firmware file for reading and storing firmware info
    /// </summary>
    public class FirmwareFile
    {
        /// <summary>
        /// Starts as an empty list rather than null, so callers can add models without a null
        /// check.
        /// </summary>
        public System.Collections.Generic.List<String> SupportedModels { get; internal set; }
        public string FirmwareRevision { get; internal set; }

        public string Description { get; internal set; }
        
        public bool FrontPanelUpdateSupported { get; internal set; }

        public string UsbFolderName { get; internal set; }

        public string FilePath { get; internal set; }

        internal bool IsValid { get; set; }

        public FirmwareFile()
        {
            SupportedModels = new System.Collections.Generic.List<string>();
            FirmwareRevision = "";
            Description = "";
            UsbFolderName = "";
            FilePath = System.String.Empty;
            // Front-panel update support defaults to true, unlike IsValid, which starts false.
            FrontPanelUpdateSupported = true;
            IsValid = false;
        }
    }
}
