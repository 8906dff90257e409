using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;

namespace Keysight.FWUpdate
{
    /// <summary>
    /// Holds one update session: a firmware package, one connected instrument and a private working
    /// folder. Load the package before ConnectInstrument, because the header it parses is handed to
    /// the instrument and checked against its model.
    /// </summary>
    public class FWUpdate
    {
        /// <summary>
        /// Event that is called when FirmwareDLL needs to communicate its current progress
        /// </summary>
        /// <param name="status">String describing the current status</param>
        /// <param name="percent">The percent to set the progress bar to</param>
        /// <param name="ip">The IP address of the current instrument being updated. Usefull when updating multiple instruments at once</param>
        public delegate void DelegateStatus(string status, int percent, string ip);

        /// <summary>
        /// Firmware header type
        /// </summary>
        private enum HeaderType
        {
            /// <summary>
            /// A text package parsed directly from the given file by Header.
            /// </summary>
            XS,
            /// <summary>
            /// A compressed package whose build.xml and image are unpacked into the working folder
            /// and parsed by Header2.
            /// </summary>
            UPD
        }

        /// <summary>
        /// Stores the desriptive type of the firmware header
        /// </summary>
        private HeaderType headerType;

        /// <summary>
        /// Base firmware header class
        /// </summary>
        private IHeader myHeader;

        /// <summary>
        /// Base instrument class
        /// </summary>
        private Instrument instrument;

        /// <summary>
        /// Represents the comparison result between the firmware in instrument
        /// and the update package selected
        /// </summary>
        public CompareReturn FirmwareCompareStatus { get; private set; }

        /// <summary>
        /// Identifies the type of the instrument
        /// </summary>
        public InstrumentType InstrumentType { get; private set; }

        /// <summary>
        /// Identifies if the instrument is running a recovery image
        /// </summary>
        public bool IsRecoveryImage { get; private set; }

        /// <summary>
        /// If the instrument is calibration locked
        /// </summary>
        public bool IsInstrumentLocked { get; private set; }

        /// <summary>
        /// Represents the selected firmware package
        /// </summary>
        public FirmwareFile FirmwareFile { get; private set; }

        /// <summary>
        /// Represents the connected instrument
        /// </summary>
        public InstrumentInfo InstrumentInfo { get; private set; }

        /// <summary>
        /// Working directory for local files
        /// </summary>
        internal string WorkingDir { get; set; }

        /// <summary>
        /// Local path to .xs file
        /// </summary>
        internal string BuildXmlPath { get; set; }

        /// <summary>
        /// Local path to .bin file
        /// </summary>
        internal string NkPath { get; set; }

        /// <summary>
        /// If visa was detected on the local machine
        /// </summary>
        private bool VisaEnabled { get; set; }

        /// <summary>
        /// Which UpdateMethod is being used, LAN or USB
        /// </summary>
        private UpdateMethod UpdateMethod { get; set; }

        /// <summary>
        /// Remote USB drive letter
        /// </summary>
        private DriveLetter UsbDrive { get; set; }

        /// <summary>
        /// The callback object for the StatusChanged event
        /// </summary>
        private DelegateStatus StatusDelegate { get; set; }

        /// <summary>
        /// Indicates the update was failed
        /// </summary>
        private bool UpdateFailed { get; set; }

        /// <summary>
        /// Stores the failure message thrown on a failed update
        /// </summary>
        private string UpdateFailedText { get; set; }

        /// <summary>
        /// Returns the drive letter with colon and backslash
        /// </summary>
        /// <param name="driveLetter">String to process</param>
        /// <returns>Drive letter with colon and backslash</returns>
        private string GetDriveLetter(DriveLetter driveLetter)
        {
            string formatString = "";

            // Any value outside A..Z, including INVALID, yields an empty string, which never
            // matches a drive name, so SetUsbDrive rejects it.
            if ((driveLetter >= DriveLetter.A) && (driveLetter <= DriveLetter.Z))
            {
                //Return the drive path in x:\ e.g. 'F:\' format
                formatString = string.Format("{0}:\\", driveLetter.ToString());
            }

            return formatString;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public FWUpdate()
        {
            //Create our appdata folder
            string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Keysight");

            //Create our working directory
            try
            {
                //Create base directory
                if (!Directory.Exists(appFolder))
                {
                    // The folders are nested three deep; each level is created only when missing,
                    // so a second instance reuses the shared parents.
                    Directory.CreateDirectory(appFolder);
                }

                //Create working directory
                WorkingDir = Path.Combine(appFolder, "ASU");
                if (!Directory.Exists(WorkingDir))
                {
                    Directory.CreateDirectory(WorkingDir);
                }

                //Create unique sub-directory
                WorkingDir = Path.Combine(WorkingDir, Guid.NewGuid().ToString());
                if (!Directory.Exists(WorkingDir))
                {
                    Directory.CreateDirectory(WorkingDir);
                }
            }
            catch (Exception ex)
            {
                // The inner exception is dropped and only its message is kept in the new one.
                throw new Exception(string.Format("Unable to initialize working directory: {0}", ex.Message));
            }

            //Set our local filenames
            BuildXmlPath = Path.Combine(WorkingDir, "build.xml");
            // Both paths lie inside the unique folder; a UPD package's ImageExtension renames the
            // image and NkPath follows it, so CleanUpTempFiles and HandleClosing delete these two.
            NkPath = Path.Combine(WorkingDir, "nk.bin");

            //Set defaults
            IsRecoveryImage = false;
            IsInstrumentLocked = false;
            // INVALID marks that no USB drive has been chosen; DoUpdate refuses a USB folder
            // update while it stays INVALID.
            UsbDrive = DriveLetter.INVALID;
            UpdateFailed = false;

            //Check visa install status
            SetVisaEnabled();

            //Initialize objects
            FirmwareFile = new FirmwareFile();
            InstrumentInfo = new InstrumentInfo();
            StatusDelegate = null;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~FWUpdate()
        {
            //Disconnect instrument
            if ((instrument != null) && (instrument.io != null) && (instrument.io.IsConnected))
            {
                // Finalizer path: it only closes a connection that is still open and then deletes
                // the temp files.
                instrument.io.Close();
            }

            //Remove local files
            HandleClosing();
        }

        /// <summary>
        /// Gets a list of all the instruments that can be updated using this tool
        /// </summary>
        /// <returns>A generic list containing the model numbers</returns>
        public List<string> GetSupportedInstruments()
        {
            // Capacity matches the dictionary size; the result is sorted so callers see a stable
            // order.
            List<string> instList = new List<string>(InstrumentDictionary.instDict.Count);

            foreach (var keyVal in InstrumentDictionary.instDict)
            {
                instList.Add(keyVal.Key);
            }

            instList.Sort();

            return instList;
        }

        /// <summary>
        /// Indicates if VISA is installed
        /// </summary>
        public bool IsVisaInstalled
        {
            get
            {
                return VisaEnabled;
            }
        }

        /// <summary>
        /// Loads and evaluates the firmware package, XS or UPD formats supported
        /// </summary>
        /// <param name="filePath">Path to .xs or .upd file</param>
        public void LoadFirmwarePackage(string filePath)
        {
            //Validate the inputs
            ValidateInputs(filePath);

            //Evaluate the firmware file
            ProcessFirmwareFile(filePath);

            //We are good
            FirmwareFile.IsValid = true;
        }

        /// <summary>
        /// Sets the drive letter for a USB drive folder update
        /// Only used if UpdateMethod is set to UpdateMethod.USBFOLDER
        /// </summary>
        /// <param name="usbDrive">Drive letter to use</param>
        public void SetUsbDrive(DriveLetter usbDrive)
        {
            // Only a removable drive whose root name equals the formatted letter, e.g. F:\, is
            // accepted.
            bool driveOk = false;
            string driveName = GetDriveLetter(usbDrive);

            foreach (DriveInfo iDrive in DriveInfo.GetDrives())
            {
                if ((iDrive.DriveType == DriveType.Removable) && (driveName.Equals(iDrive.Name))) { driveOk = true; break; }
            }

            if (!driveOk) { throw new Exception("The given removeable drive was not found."); }
            UpdateMethod = UpdateMethod.USBFOLDER;
            UsbDrive = usbDrive;
        }

        /// <summary>
        /// Connect to the instrument for editing the instrument's LAN settings
        /// </summary>
        /// <param name="connectionAddress"> should contain the ip address of the instrument you want to connect to </param>
        public void Connect(string connectionAddress)
        {
            //Create a basic instrument
            instrument = new TitanPv();
            //Try to connect
            try
            {
                //Try to connect to an IP address or a hostname
                if (IO.IsIPAddress(connectionAddress))
                {
                    // Connect returns the model string reported by the instrument, which is stored
                    // here.
                    InstrumentInfo.ModelNumber = instrument.Connect(TCPIPPreference.IPAddress, connectionAddress);
                }
                else
                {
                    InstrumentInfo.ModelNumber = instrument.Connect(TCPIPPreference.Hostname, connectionAddress);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Unable to connect to instrument: {0}", ex.Message));
            }

            //Save the instrument info
            InstrumentInfo.Company = instrument.company;
            InstrumentInfo.SerialNumber = instrument.serial;
            InstrumentInfo.FirmwareRevision = instrument.fwRev;
            InstrumentInfo.RebootsAfterUpdate = instrument.RebootsAfterUpdate;

            //Save the LAN parameters
            InstrumentInfo.IpAddress = instrument.ipAddress;
            InstrumentInfo.SubnetMask = instrument.subnetMask;
            InstrumentInfo.Gateway = instrument.gateway;
            InstrumentInfo.MacAddress = instrument.macAddress;
            InstrumentInfo.DHCP = instrument.dhcp;
            InstrumentInfo.DNS = instrument.dns;

            //Save the output state
            InstrumentInfo.OutputState = instrument.outputState;

            //Save the editable attributes
            InstrumentInfo.IpAddressEditable = instrument.ipAddress.ToString();
            InstrumentInfo.SubnetMaskEditable = instrument.subnetMask.ToString();
            InstrumentInfo.GatewayEditable = instrument.gateway.ToString();
            InstrumentInfo.DNSEditable = instrument.dns.ToString();
            InstrumentInfo.DHCPEditable = instrument.dhcp;
        }

        /// <summary>
        /// Connects to the desired instrument via the specified address
        /// </summary>
        /// <param name="connectionAddress">
        /// IP address or hostname of instrument to connect to
        /// If UpdateMethod is UpdateMethod.LAN, then refer to the instrument IP/hostname
        /// If UpdateMethod is UpdateMethod.VISA, then refer to the VISA resource string of the instrument
        /// If UpdateMethod is UpdateMethod.USBFOLDER, then ConnectionAddress is ignored
        /// </param>
        public void ConnectInstrument(string connectionAddress)
        {
            // ConnectInstrument always selects LAN, replacing a USB folder choice made earlier
            // through SetUsbDrive.
            UpdateMethod = UpdateMethod.LAN;

            //Validtate inputs
            ValidateInputs(UpdateMethod, connectionAddress);
            // Trim runs only after validation, so a null or blank address is rejected before it
            // could throw here.
            connectionAddress = connectionAddress.Trim();

            //Default to no calibration lock and no recovery image
            IsInstrumentLocked = false;
            IsRecoveryImage = false;

            //Try to connect
            try
            {
                //Try to connect to an IP address or a hostname
                if (IO.IsIPAddress(connectionAddress))
                {
                    // This uses the instrument object made by LoadFirmwarePackage or by an
                    // earlier Connect call; ConnectInstrument never creates one itself.
                    InstrumentInfo.ModelNumber = instrument.Connect(TCPIPPreference.IPAddress, connectionAddress);
                }
                else
                {
                    InstrumentInfo.ModelNumber = instrument.Connect(TCPIPPreference.Hostname, connectionAddress);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Unable to connect to instrument: {0}", ex.Message));
            }

            //Save the instrument info
            InstrumentInfo.Company = instrument.company;
            InstrumentInfo.SerialNumber = instrument.serial;
            InstrumentInfo.FirmwareRevision = instrument.fwRev;
            InstrumentInfo.RebootsAfterUpdate = instrument.RebootsAfterUpdate;

            //Save the LAN parameters
            InstrumentInfo.IpAddress = instrument.ipAddress;
            InstrumentInfo.SubnetMask = instrument.subnetMask;
            InstrumentInfo.Gateway = instrument.gateway;
            InstrumentInfo.MacAddress = instrument.macAddress;
            InstrumentInfo.DHCP = instrument.dhcp;
            InstrumentInfo.DNS = instrument.dns;

            //Save the output state
            InstrumentInfo.OutputState = instrument.outputState;

            //Save off the header info
            instrument.Header = myHeader;

            //Validate the firmware and instrument
            ValidateFirmwareAndInstrument();

            //Copy the revisions again, as the validation may have changed them for display
            InstrumentInfo.FirmwareRevision = instrument.fwRev;
            FirmwareFile.FirmwareRevision = myHeader.imageRev;

            //We made it
            InstrumentInfo.IsValid = true;
        }

        /// <summary>
        /// Disconnects from a connected instrument and sets 'IsValid' to false.
        /// </summary>
        public void DisconnectInstrument()
        {
            //Disconnect instrument
            if ((instrument != null) && (instrument.io != null) && (instrument.io.IsConnected))
            {
                instrument.io.Close();
                // IsValid is cleared only when a live connection was closed; if nothing was
                // connected the flag stays as it was.
                this.InstrumentInfo.IsValid = false;
            }
        }

        /// <summary>
        /// Unlocks the instrument for updating
        /// </summary>
        /// <param name="password">Password to use</param>
        public void UnlockInstrument(string password)
        {
            //Unlock if instrument is locked
            if (IsInstrumentLocked)
            {
                if (InstrumentType == InstrumentType.WINCE)
                {
                    //Set the variable first, so that we can use the password from unlocking
                    (instrument as WinCEBase).calSecureCode= password.Trim();
                    // Errors are cleared first, so the SYST:ERR? query below reports only the
                    // result of the unlock command.
                    instrument.io.clearErrors();
                    if (!instrument.io.Write(
                        (instrument as WinCEBase).getCalUnlockSCPI(password.Trim())))
                    {
                        throw new Exception("Unable to unlock instrument");
                    }

                    string unlockRetMsg = instrument.io.Query("SYST:ERR?");
                    // A SCPI error queue answers with +0 when there is no error; any other reply
                    // counts as a failed unlock.
                    if (!unlockRetMsg.StartsWith("+0"))
                    {
                        throw new Exception(string.Format("There was an error while attempting to unlock your instrument: {0}", unlockRetMsg));
                    }
                    else
                    {
                        IsInstrumentLocked = false;
                    }
                }
                else
                {
                    // Only WINCE instruments take a password; every other type is refused while
                    // locked.
                    throw new Exception("Instrument does not support password protection.");
                }
            }
        }

        /// <summary>
        /// Sets the delegate to be used for notification when a status update happens during update process
        /// </summary>
        /// <param name="statusDelegate">Delegate reference</param>
        public void SetStatusDelegate(DelegateStatus statusDelegate)
        {
            StatusDelegate = statusDelegate;
        }

        /// <summary>
        /// Does the actual upate
        /// This method will throw an exception if there is an error
        /// </summary>
        public void DoUpdate()
        {
            //If RPS isn't in a safe state, exit
            if (instrument.outputState == 1)
            {
                throw new Exception("A RPS is in an active state. Please turn off the output before updating.");
            }

            //Check package
            if (!FirmwareFile.IsValid) { throw new Exception("A valid firmware update package must be loaded before updating."); }

            //check LAN
            if ((UpdateMethod != UpdateMethod.USBFOLDER) && (!InstrumentInfo.IsValid)) { throw new Exception("A valid instrument must be connected before updating."); }

            //Set USB
            if ((UpdateMethod == UpdateMethod.USBFOLDER) && (UsbDrive == DriveLetter.INVALID)) { throw new Exception("A valid USB drive letter must be set using SetUsbDrive."); }

            //Do we have a password?
            if (IsInstrumentLocked) { throw new Exception((instrument as WinCEBase).GetCalLockedMessage()); }

            //Set update fail flag
            UpdateFailed = false;
            
            //Set the callback
            instrument.StatusDelegate = new DelegateStatus(IntermediateStatusDelegate);

            //Which update method?
            if (UpdateMethod == UpdateMethod.LAN)
            {
                    // Only LAN is carried out here; any other method fails and keeps the package.
                    instrument.UpdateViaLAN(BuildXmlPath, NkPath);
            }
            else { throw new Exception("This instrument can not be updated from a USB folder. Connect it with ConnectInstrument to update it over LAN."); }
            //If update failed, throw and exit
            if (UpdateFailed) { throw new Exception(string.Format("Update failed: {0}", UpdateFailedText)); }

            //Remove our temp files
            HandleClosing();
        }

        /// <summary>
        /// Intermediate delegate for handling the update error flag
        /// </summary>
        /// <param name="status">Current status</param>
        /// <param name="progress">Current progress</param>
        /// <param name="ip">IP address when doing network update</param>
        internal void IntermediateStatusDelegate(string status, int progress, string ip)
        {
            //Check for a pass-through on an error
            if (progress == -2)
            {
                UpdateFailed = true;
                UpdateFailedText = status;
                return;
            }
            //Pass-through
            StatusDelegate?.Invoke(status, progress, ip);
        }

        /// <summary>
        /// Determines if VISA is installed on the local machine
        /// # the viOpenDefaultRM will only fail if VISA is not installed on the machine
        /// </summary>
        private void SetVisaEnabled()
        {
            //Default to true
            VisaEnabled = true;

            //Create a default RM to see if VISA is installed
            try
            {
                int rmSession;
                // A nonzero status means no default resource manager, which is taken to mean VISA
                // is missing.
                if (visa32.viOpenDefaultRM(out rmSession) != 0)
                {
                    VisaEnabled = false;
                }
                // viClose runs even when the open failed; if it throws, the catch below marks VISA
                // as unavailable.
                visa32.viClose(rmSession);
            }
            catch (Exception)
            {
                VisaEnabled = false;
            }
        }

        /// <summary>
        /// Version that does not require a specified instrument type
        /// </summary>
        /// <param name="updateFilePath">Path to firware file</param>
        private void ValidateInputs(string updateFilePath)
        {
            if (string.IsNullOrWhiteSpace(updateFilePath))
            {
                throw new ArgumentException("Update file path cannot be null or empty");
            }
            // Existence is tested on the trimmed path, but later steps get the path untrimmed.
            if (!File.Exists(updateFilePath.Trim()))
            {
                throw new FileNotFoundException("Update file path is invalid");
            }
        }

        /// <summary>
        /// Basic validation method
        /// </summary>
        private void ValidateInputs(UpdateMethod updateMethod, string connectionAddress)
        {
            //Check the address
            if ((updateMethod != UpdateMethod.USBFOLDER) && (string.IsNullOrWhiteSpace(connectionAddress)))
            {
                throw new ArgumentException("Invalid instrument connection address.");
            }

            //If VISA, fail if not enabled
            if ((updateMethod == UpdateMethod.VISA) && (!VisaEnabled))
            {
                throw new Exception("VISA is not installed on this computer.");
            }
        }

        /// <summary>
        /// Cleans up any left-over temp files if the determined image format is UPD
        /// </summary>
        private void CleanUpTempFiles()
        {
            //Clean up old temp files
            try
            {
                if (File.Exists(NkPath)) { File.Delete(NkPath); }
                if (File.Exists(BuildXmlPath)) { File.Delete(BuildXmlPath); }
            }
            catch (Exception ex)
            {
                // This throws, unlike HandleClosing, so a locked leftover file stops package
                // loading.
                throw new Exception(string.Format("Unable to remove temporary files: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Cleanup after firmware update.
        /// Done when updating from XS files or UPD/XS files after reading and after usage
        /// </summary>
        private void HandleClosing()
        {
            //Clean up old temp files
            try
            {
                if (File.Exists(NkPath)) { File.Delete(NkPath); }
                if (File.Exists(BuildXmlPath)) { File.Delete(BuildXmlPath); }
                // Directory.Delete without recursion succeeds only when the folder is empty, so
                // both files have to be deleted before it.
                if (Directory.Exists(WorkingDir)) { Directory.Delete(WorkingDir); }
            }
            catch
            {
                //do nothing
            }
        }

        /// <summary>
        /// Parses the given firmware file and determines what type of instrument and what image format it is
        /// </summary>
        /// <param name="updateFilePath">Path to .xs or .upd firmware file</param>
        public void ProcessFirmwareFile(string updateFilePath)
        {
            //Process the given file
            if (updateFilePath.EndsWith(".upd"))
            {
                //Based type
                headerType = HeaderType.UPD;
                myHeader = new Header2();
                //Try to remove old files
                CleanUpTempFiles();
                // Unpack the image under its first name, whatever an earlier package renamed it to
                NkPath = Path.Combine(WorkingDir, "nk.bin");
                //Uncompress the build.xml and 'nk' files
                try
                {
                    UnzipUPD.doUnzip(updateFilePath, NkPath, BuildXmlPath);
                    //Load it
                    if (!myHeader.LoadFile(BuildXmlPath, BuildXmlPath, NkPath))
                    {
                        throw new Exception("Unable to read firmware file");
                    }
                    NkPath = ((Header2)myHeader).nkPath;
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Unable to read firmware file: {0}", ex.Message));
                }
            }
            else if (updateFilePath.EndsWith(".xs"))
            {
                headerType = HeaderType.XS;
                myHeader = new Header();
                //Load it
                if (!myHeader.LoadFile(updateFilePath, BuildXmlPath, NkPath))
                {
                    throw new Exception("Unable to read firmware file");
                }
            }
            else
            {
                throw new Exception("Invalid update file type");
            }

            //Set the firmware package
            FirmwareFile.SupportedModels.Clear();
            // Earlier models are cleared first so that loading a second package does not merge
            // model lists.
            FirmwareFile.SupportedModels.AddRange(myHeader.models);
            FirmwareFile.FirmwareRevision = myHeader.imageRev;
            FirmwareFile.Description = myHeader.DescriptionString();
            FirmwareFile.FilePath = updateFilePath;

            //Find the model that we support from the firmware models
            // and point at the current instrument
            Type instrumentType = null;
            // The first model in header order that appears in the dictionary is used; the rest are
            // only listed in the error text.
            foreach (string model in myHeader.models)
            {
                if (InstrumentDictionary.instDict.ContainsKey(model))
                {
                    instrumentType = InstrumentDictionary.instDict[model];
                    break;
                }
            }
            if (instrumentType == null)
            {
                System.Text.StringBuilder models = new System.Text.StringBuilder();
                int count = 0;
                foreach (string model in myHeader.models)
                {
                    // Builds a list separated by commas, e.g. "A, B, C", for the message.
                    if (count > 0) { models.Append(", "); }
                    models.Append(model);
                    count++;
                }

                string errorMsg = "";
                if (myHeader.models.Count == 1)
                {
                    errorMsg = "The selected firmware file is for this instrument:\r\n\r\n" + models.ToString() + "\r\n\r\nwhich is not supported by this utility. Please choose a different firmware file.";
                }
                else
                {
                    errorMsg = "The selected firmware file is for these instruments:\r\n\r\n" + models.ToString() + "\r\n\r\nwhich are not supported by this utility. Please choose a different firmware file.";
                }

                throw new Exception(errorMsg);
            }

            // An instrument made by an earlier Connect stays, with its connection
            if (instrument == null) { instrument = (Instrument)Activator.CreateInstance(instrumentType); }

            //Set the firmware package
            FirmwareFile.FrontPanelUpdateSupported = instrument.ableToUpdateViaFrontUSB;
        }

        /// <summary>
        /// Validates the FW package and the instrument
        /// Determines if specified instrument is in the firmware package
        /// </summary>
        private void ValidateFirmwareAndInstrument()
        {
            //Based on the update method type, handle things
            if (UpdateMethod == UpdateMethod.USBFOLDER)
            {
                // A USB folder update skips every model and version check.
                InstrumentType = InstrumentType.USB;
                return;
            }

            //There is a known problem with the LAN connection that doesn't return
            // the correct model number for certain instruments and IMAGE TYPES
            // so we need to check to see if this is the issue.
            List<String> ModelsRequireCheckForUPD = new List<string> { "34401A", "N6700B", "N6701A", "N6702A", "N6705B" };
            //Is this one of our model numbers?
            if ((InstrumentInfo.ModelNumber.Equals("000000")) || ((ModelsRequireCheckForUPD.Contains(InstrumentInfo.ModelNumber)) && (headerType.Equals(HeaderType.UPD))))
            {
                //Query MODEL?
                //Set the receive timeout
                int prevTimeout = instrument.io.ReceiveTimeout;
                // The timeout is shortened to one second only for this query and restored right
                // after.
                instrument.io.ReceiveTimeout = 1000;
                instrument.io.Write("DIAGnostic:APPlication:MODel?");
                string matchString = instrument.io.Read(512, true);
                // Errors from the query are cleared so a model query the instrument does not
                // support does not affect later error checks.
                instrument.io.clearErrors(true);
                instrument.io.ReceiveTimeout = prevTimeout;
                //Sanitize the return string and set back the model so it can be found later
                //  in the framework
                if (matchString.Length > 0)
                {
                    // Surrounding quotes are removed so the answer matches the dictionary keys; an
                    // empty answer keeps the old model.
                    matchString = matchString.TrimStart(new char[] { '"' });
                    matchString = matchString.TrimEnd(new char[] { '"' });
                    InstrumentInfo.ModelNumber = matchString;
                }
            }

            // A "loader_" prefix is also accepted, matching the bare model name in the package.
            if (!myHeader.models.Contains(InstrumentInfo.ModelNumber) && !myHeader.models.Contains(InstrumentInfo.ModelNumber.Replace("loader_", "")))
            {
                throw new Exception(
                    string.Format("The instrument \"{0}\" is not compatible with the firmware file.\nPlease specify the correct instrument type.\r\n", instrument.ToString()));
            }

            //Get the class to use for this model
            Type myInstrumentType = null;
            if (InstrumentDictionary.instDict.ContainsKey(InstrumentInfo.ModelNumber.Replace("loader_", "")))
            {
                myInstrumentType = InstrumentDictionary.instDict[InstrumentInfo.ModelNumber.Replace("loader_", "")];
            }

            //If we didn't get a supported model, SHOW IT
            Instrument tempInstrument = null;
            if (myInstrumentType == null)
            {
                throw new Exception("The instrument, " + InstrumentInfo.ModelNumber + ", is not supported by this utility.\n\nPlease choose a different instrument.");
            }

            //Save off the instrument from what we think it should be
            if (instrument.GetType().Name != myInstrumentType.Name)
            {
                tempInstrument = instrument;
                instrument = (Instrument)Activator.CreateInstance(myInstrumentType);

                //Transfer stuff over
                instrument.company = tempInstrument.company;
                instrument.fwRev = tempInstrument.fwRev;
                instrument.Header = tempInstrument.Header;
                instrument.idnString = tempInstrument.idnString;
                instrument.info = tempInstrument.info;
                instrument.io = tempInstrument.io;
                instrument.model = tempInstrument.model;
                instrument.serial = tempInstrument.serial;
                instrument.TimeoutMS = tempInstrument.TimeoutMS;
            }

            //Check the instrument FW against the FW rev in header
            try
            {
                // The result sign is taken as positive meaning the package is newer than the
                // instrument.
                int results = instrument.CompareRev(instrument.fwRev, myHeader.imageRev, instrument.idnString);

                //Convert the result to what the library is expecting
                if (results == 0) { FirmwareCompareStatus = CompareReturn.SAME; }
                else if (results > 0) { FirmwareCompareStatus = CompareReturn.NEWER; }
                else { FirmwareCompareStatus = CompareReturn.OLDER; }
            }
            catch (Exception)
            {
                FirmwareCompareStatus = CompareReturn.ERROR;
                // If the comparison fails the method returns early, so the lock and recovery
                // checks below are skipped.
                return;
            }

            //Validate the instrument
            //WinCE?
            if (instrument.GetType().BaseType == typeof(WinCEBase))
            {
                InstrumentType = Keysight.FWUpdate.InstrumentType.WINCE;
            }
            else
            {
                InstrumentType = Keysight.FWUpdate.InstrumentType.INVALID;
                throw new Exception("Invalid connected instrument");
            }

            //Determine if this is an I/O update
            if ((InstrumentType != InstrumentType.INVALID))
            {
                //Check to see if calibration locked
                ((WinCEBase)instrument).calSecureCode = "";
                string updDirStr = instrument.io.Query("DIAG:UPD:DIR?");
                // An update directory containing "temp" in any case marks a recovery image, and
                // only LAN may restore it.
                if (updDirStr.ToLower().Contains("temp"))
                {
                    this.IsRecoveryImage = true;
                    //Throw the error here so they know why USB is being disabled in the GUI
                    if (this.UpdateMethod != UpdateMethod.LAN)
                    { throw new Exception("You are attempting to update from an Keysight recovery image.\r\nOnly a LAN(Sockets) connection is allowed when restoring firmware."); }
                }
                else if (((WinCEBase)instrument).IsCalLocked())
                {
                    IsInstrumentLocked = true;
                }
            }

            // Display fixes: a loader or recovery image shows "Corrupt", an empty revision shows
            // "Unknown", and a leading zero is dropped on one side when only that side has it,
            // e.g. "01.2" against "1.3" becomes "1.2".
            if (InstrumentInfo.ModelNumber.Contains("loader_") && (instrument.fwRev.Equals(""))) { instrument.fwRev = "Corrupt"; }
            else if (IsRecoveryImage) { instrument.fwRev = "Corrupt"; }
            else if (instrument.fwRev.Equals("")) { instrument.fwRev = "Unknown"; }
            else if (instrument.fwRev[0] == '0' && instrument.fwRev[1] != '.' && myHeader.imageRev[0] != '0') { instrument.fwRev = instrument.fwRev.Substring(1); }
            else if (myHeader.imageRev[0] == '0' && myHeader.imageRev[1] != '.' && instrument.fwRev[0] != '0') { myHeader.imageRev = myHeader.imageRev.Substring(1); }
        }

        /// <summary>
        /// Sets the LAN network configuration on the instrument.
        /// The changes don't take effect until it properly shuts down.
        /// On successful command send return True on failure return False
        /// </summary>
        /// <param name="dhcp"> '1' enables automatic network configuration using DHCP
        /// and the rest of the parameters are ignored. '0' disables automatic network configuration, 
        /// using the manually-configured network settings </param>
        /// <param name="ip"> new network IP address to configure the instrument to use </param>
        /// <param name="gateway"> new network gateway </param>
        /// <param name="mask"> new network mask </param>
        /// <param name="dns"> new network dns</param>

        public bool ChangeLANSettings(string dhcp, string ip, string gateway, string mask, string dns)
        {
            try
            {
                instrument.io.Write("SYSTem:COMMunicate:LAN:DHCP " + dhcp);
                // With DHCP "1" the static values are not sent; any other value writes all four.
                if (dhcp != "1")
                {
                    instrument.io.Write("SYSTem:COMMunicate:LAN:IPADdress \"" + ip + "\"");
                    instrument.io.Write("SYSTem:COMMunicate:LAN:GATeway \"" + gateway + "\"");
                    instrument.io.Write("SYSTem:COMMunicate:LAN:SMASk \"" + mask + "\"");
                    instrument.io.Write("SYSTem:COMMunicate:LAN:DNS \"" + dns + "\"");
                }
                // The new settings are only applied by this UPDate command; without it they stay
                // pending.
                instrument.io.Write("SYSTem:COMMunicate:LAN:UPDate");
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Called after changing LAN settings on the instrument. Closes the current connection,
        /// then verifies the LAN configuration on the instrument against the attempted one.
        /// If dhcp is enabled, waits for the instrument and returns true without checking.
        /// Otherwise tries to reconnect to the new IP address up to maxRetrys times, waiting 200ms
        /// before each attempt, and then compares the queried settings with the given ones.
        /// </summary>
        public bool VerifyChangedLANSettings(string dhcp, string ip, string gateway, string mask, string dns,int maxRetrys = 4, bool wait = false)
        {
            bool LANVerified = true;
            int retry = 0;
            // The old connection is closed before anything else, since the address may be
            // changing.
            instrument.io.Close();
            if (wait) { Thread.Sleep(5000); }
            if (dhcp == "1") {
                // With DHCP the new address is unknown, so after a fixed 10 second wait success is
                // returned without checking.
                Thread.Sleep(10000);
                return true; }
            do
            {
                try
                {
                    Thread.Sleep(200);
                    // Connect builds a new instrument object each try, so the loop checks the
                    // newest connection.
                    Connect(ip);
                }
                catch (Exception)
                {
                    retry++;
                }
            } while ((!instrument.io.IsConnected) && (retry < maxRetrys));
 
            if (!instrument.io.IsConnected) { return false; }

            //Check
            try
            {
                // The short-circuit stops at the first mismatch; the quotes are removed because
                // the addresses come back quoted.
                LANVerified = ((instrument.io.Query("SYSTem:COMMunicate:LAN:DHCP?").Replace("\"", "") == dhcp) &&
                (instrument.io.Query("SYSTem:COMMunicate:LAN:IPADdress?").Replace("\"", "") == ip) &&
                (instrument.io.Query("SYSTem:COMMunicate:LAN:GATeway?").Replace("\"", "") == gateway) &&
                (instrument.io.Query("SYSTem:COMMunicate:LAN:SMASk?").Replace("\"", "") == mask) &&
                (instrument.io.Query("SYSTem:COMMunicate:LAN:DNS?").Replace("\"", "") == dns));
            }
            catch (Exception) { LANVerified = false; }

            return LANVerified;
            
        }
    }
}
