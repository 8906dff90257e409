/*
 * Runs a LAN firmware update for one family of instruments. UpdateViaLAN copies the base header as
 * a Header2, selects FTP and calls DoWork. DoWork opens an update session, clears the error queue,
 * checks free space in the instrument's update directory, and transfers Build.xml and the image.
 * It then has the instrument unpack, verify and install the image while polling its progress.
 * Status goes through StatusDelegate with a percentage, with -1 for plain messages, or with -2 for
 * failures. Once the session has started, each failure sends DIAG:UPD:STOP and closes io. The
 * revision comparison and calibration-lock helpers can be overridden by derived models.
 */
using System;
using System.IO;
using System.Linq;

namespace Keysight.FWUpdate
{
    class WinCEBase : Instrument
    {
        enum UpdateMethod { FTP, MMEM };
        /// <summary>
        /// Hides the base Header and is filled only in UpdateViaLAN. DoWork reads fullXmlFile from
        /// it, so it must not run before that cast has been made.
        /// </summary>
        new public Header2 Header;
        /// <summary>
        /// When this is not blank, DoWork re-locks calibration security with this code after a
        /// successful update.
        /// </summary>
        public string calSecureCode = "";
        UpdateMethod updateMethod;
        /// <summary>
        /// Strips one leading zero unless it comes before a dot, so "09.1" compares as "9.1" but
        /// "0.5" stays as it is. Dotted numbers compare as versions, so "2.10" is after "2.9"; any
        /// other form compares as text, ignoring case. A positive result means newRev is newer.
        /// </summary>
        public override int CompareRev(string oldRev, string newRev, string idnString)
        {
            // The length check keeps a lone "0" intact and avoids reading past a one-character
            // string. Only one zero is removed, so "007.1" becomes "07.1".
            if (oldRev.Length > 1)
            {
                if ((oldRev[0] == '0') && (oldRev[1] != '.'))
                {
                    oldRev = oldRev.Substring(1);
                }
            }
            if (newRev.Length > 1)
            {
                if ((newRev[0] == '0') && (newRev[1] != '.'))
                {
                    newRev = newRev.Substring(1);
                }
            }
            Version newVersion, oldVersion;
            // Both strings must parse. Version needs two to four dotted parts, so single numbers
            // such as "9" and "10" fall through to the text compare, where "10" sorts before "9".
            if (Version.TryParse(newRev, out newVersion) && Version.TryParse(oldRev, out oldVersion)) { return newVersion.CompareTo(oldVersion); }
            return String.Compare(newRev, oldRev, true);
        }

        public virtual bool IsCalLocked()
        {
            // Only the exact reply "1" counts as locked; any other reply is treated as unlocked.
            string status = io.Query("CAL:SEC:STAT?");
            if (status == "1")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The password follows the state after a comma. Derived models can override these methods
        /// to change the command; a blank lock command makes DoWork skip re-locking.
        /// </summary>
        public virtual string getCalUnlockSCPI(string password)
        {
            return "CAL:SEC:STAT OFF, " + password;

        }

        public virtual string getCalLockSCPI(string password)
        {
            return "CAL:SEC:STAT ON, " + password;
        }

        public virtual string GetCalLockedMessage()
        {
            return "Unable to update firmware as the instrument's CAL SECURITY is LOCKED.\r\n\r\nPlease UNLOCK the CAL SECURITY from the front panel before updating the firmware";
        }

        public override void UpdateViaVISA()
        { }

        public override void UpdateViaLAN(string BuildXmlPath, string NkPath)
        {

            // The cast throws InvalidCastException if the base header is not a Header2. The update
            // method is reset to FTP on every call.
            Header = (Header2)base.Header;
            updateMethod = UpdateMethod.FTP;
            CommonUpdate(BuildXmlPath, NkPath);
        }

        public override void UpdateViaUSBFOLDER(string usbDrive)
        {
        }

        void CommonUpdate(string BuildXmlPath, string NkPath)
        {
            DoWork(BuildXmlPath, NkPath);
        }

        private void copyFile(string sourcePath, string destinationPath, string progressString)
        {
            int bufferChunkKB = 1024 * 100;
            byte[] buffer = new byte[bufferChunkKB];

            int progressIterator = 0;
            using (FileStream fStreamSource = new FileStream(sourcePath, FileMode.Open, FileAccess.Read))
            {
                double progressGoal = (fStreamSource.Length / bufferChunkKB);
                if (progressGoal == 0)
                {
                    progressIterator = 1;
                    progressGoal = 1;
                }
                using (FileStream fStreamDest = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write))
                {
                    int i = 0;
                    while((i = fStreamSource.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        StatusDelegate?.Invoke(progressString, (int)((progressIterator / progressGoal) * 100), io.Info.IP);
                        progressIterator++;
                        fStreamDest.Write(buffer, 0, i);
                    }
                }
            }
        }

        public void DoWork(string BuildXmlPath, string NkPath)
        {
            bool resetInstrument = false;
            // If the start query cannot even be sent, no session exists, so io is closed without
            // DIAG:UPD:STOP.
            if (!io.Write("DIAG:UPD:START?"))
            {
                StatusDelegate?.Invoke("The instrument can not be updated at this time. Power cycle the unit and try again." + Environment.NewLine, -2, io.Info.IP);
                io.Close();
                return;
            }
            string response = io.Read();

            // The start reply must contain "+1"; anything else stops the session and aborts.
            if (!response.Contains("+1"))
            {
                io.Write("DIAG:UPD:STOP");
                StatusDelegate?.Invoke("The instrument can not be updated at this time. Power cycle the unit and try again." + Environment.NewLine, -2, io.Info.IP);
                io.Close();
                return;
            }

            // The MMEM steps below treat any SYST:ERR? reply that does not start with "+0" as a
            // transfer failure, so an uncleared queue would make them fail.
            if(io.clearErrors(false) == false)
            {
                io.Write("DIAG:UPD:STOP");
                StatusDelegate?.Invoke("The instrument error queue could not be cleared. Power cycle the unit and try again." + Environment.NewLine, -2, io.Info.IP);
                io.Close();
                return;
            }

            // dir is used exactly as returned, both in the free-space queries and as the prefix of
            // the image path sent with DIAG:UPD:NKBIN.
            string dir = io.Query("DIAG:UPD:DIR?");

            // A directory whose name contains "temp", in any case, forces FTP whatever method was
            // selected.
            if(dir.ToLower().Contains("temp"))
            {
                updateMethod = UpdateMethod.FTP;
            }

            if (updateMethod == UpdateMethod.MMEM)
            {
                // long.Parse throws on a non-numeric reply. Required space is the XML text length
                // plus the image size, and equality already fails: 5,000 free against 5,000 needed
                // is not enough.
                long directorySpace = long.Parse(io.Query("DIAG:UPD:FSPace? \"" + dir + "\""));
                System.IO.FileInfo nk = new FileInfo(NkPath);
                long requiredSpace = Header.fullXmlFile.Length + nk.Length;
                if (directorySpace <= requiredSpace)
                {
                    io.Write("DIAG:UPD:STOP");
                    HandleNotEnoughMemory(requiredSpace);
                    io.Close();
                    return;
                }

                //The file can only be copied to root INT:.  
                io.Write("MMEM:DOWN:FNAM \"INT:\\Build.xml\"");
                // The file name is set and checked through SYST:ERR? before any data goes out; the
                // image repeats this step below.
                if (!io.Query("SYST:ERR?").StartsWith("+0"))
                {
                    io.Write("DIAG:UPD:STOP");
                    StatusDelegate?.Invoke("Error transferring files to instrument." + Environment.NewLine, -2, io.Info.IP);
                    io.Close();
                    return;
                }
                // Definite-length block: "#", the digit count of the length, the length, then the
                // data. A 1234-character Build.xml is sent as "MMEM:DOWN:DATA #41234" followed by
                // its text.
                io.Write("MMEM:DOWN:DATA #" + Header.fullXmlFile.Length.ToString().Length.ToString() + Header.fullXmlFile.Length.ToString() + Header.fullXmlFile);
                if (!io.Query("SYST:ERR?").StartsWith("+0"))
                {
                    io.Write("DIAG:UPD:STOP");
                    StatusDelegate?.Invoke("Error transferring files to instrument." + Environment.NewLine, -2, io.Info.IP);
                    io.Close();
                    return;
                }

                //2.  Copy the NK.bin.  No need if I kept the update file zip.  It will transfer faster, but I want to put both files in INT:
                io.Write("MMEM:DOWN:FNAM \"INT:\\" + getImageFileName() + "\"");
                if (!io.Query("SYST:ERR?").StartsWith("+0"))
                {
                    io.Write("DIAG:UPD:STOP");
                    StatusDelegate?.Invoke("Error transferring files to instrument." + Environment.NewLine, -2, io.Info.IP);
                    io.Close();
                    return;
                }
                // End sending stays off while the block header and all image chunks go out. Each
                // early exit below turns it back on, as does the normal path before the closing
                // newline.
                io.SendEndEnabled = false;
                System.IO.FileStream fs = new FileStream(NkPath, FileMode.Open, FileAccess.Read);
                System.IO.BinaryReader binReader = new System.IO.BinaryReader(fs);

                if (!io.Write(false, "MMEM:DOWN:DATA #" + fs.Length.ToString().Length.ToString() + fs.Length.ToString()))
                {
                    io.SendEndEnabled = true;
                    io.Write("DIAG:UPD:STOP");
                    StatusDelegate?.Invoke("Error while initiating copy" + Environment.NewLine, -2, io.Info.IP);
                    io.Close();
                    binReader.Close();
                    fs.Dispose();
                    fs.Close();
                    return;
                }

                int bufferChunkKbytes = 1024 * 50; //50K
                byte[] streamedBytes = new byte[bufferChunkKbytes];
                // Integer division again; an image smaller than 50 KB counts as one chunk.
                double progressGoal = Math.Max(nk.Length / bufferChunkKbytes, 1);
                int progressIterator = 0;
                do
                {
                    // Progress is reported before each read, so it starts at 0. A 200 KB image
                    // gives a goal of 4 and reports 0, 25, 50, 75 and 100, the last just before
                    // the empty read that ends the loop.
                    StatusDelegate?.Invoke("Copying files...", (int)((progressIterator / progressGoal) * 100), io.Info.IP);
                    progressIterator++;
                    try
                    {
                        // ReadBytes returns fewer bytes near the end and an empty array once the
                        // file is exhausted. The empty array skips the write and ends the loop.
                        streamedBytes = binReader.ReadBytes(bufferChunkKbytes);
                    }
                    catch (Exception ex)
                    {
                        io.SendEndEnabled = true;
                        io.Write("DIAG:UPD:STOP");
                        StatusDelegate?.Invoke("Error while copying files:" + Environment.NewLine + ex.Message + Environment.NewLine, -2, io.Info.IP);
                        io.Close();
                        binReader.Close();
                        fs.Dispose();
                        fs.Close();
                        return;
                    }
                    if (streamedBytes.Length != 0)
                    {
                        if (!io.WriteBinary(streamedBytes))
                        {
                            io.SendEndEnabled = true;
                            io.Write("DIAG:UPD:STOP");
                            StatusDelegate?.Invoke("Error while copying update file" + Environment.NewLine, -2, io.Info.IP);
                            io.Close();
                            binReader.Close();
                            fs.Dispose();
                            fs.Close();
                            return;
                        }
                    }
                } while (streamedBytes.Length != 0);

                io.SendEndEnabled = true;
                // A newline, written with end sending on again, closes the block.
                io.WriteBinary(System.Text.Encoding.ASCII.GetBytes("\n"));

                binReader.Close();
                fs.Dispose();
                fs.Close();
            }
            else  //with ftp
            {
                long directorySpace = long.Parse(io.Query("DIAG:UPD:FSPace? \"" + dir + "\""));
                System.IO.FileInfo nk = new FileInfo(NkPath);
                // The FTP path applies the same free-space rule before any transfer.
                long requiredSpace = Header.fullXmlFile.Length + nk.Length;
                if (directorySpace <= requiredSpace)
                {
                    io.Write("DIAG:UPD:STOP");
                    HandleNotEnoughMemory(requiredSpace);
                    io.Close();
                    return;
                }


                try
                {
                    // The image is sent with the name from getImageFileName, the same name later
                    // passed to DIAG:UPD:NKBIN, and StatusDelegate is passed along for progress.
                    io.FtpFile(BuildXmlPath);
                    io.FtpFile(NkPath, getImageFileName(), StatusDelegate);
                }
                catch (Exception ex)
                {
                    io.Write("DIAG:UPD:STOP");
                    StatusDelegate?.Invoke("Error while copying files:" + Environment.NewLine + ex.Message + Environment.NewLine, -2, io.Info.IP);
                    io.Close();
                    return;
                }
            }

            StatusDelegate?.Invoke("Unpacking update file...", -1, io.Info.IP);
            // The image path is dir followed directly by the image name, with no separator added.
            io.Write("DIAG:UPD:NKBIN \"" + dir + getImageFileName() + "\"");
            
           StatusDelegate?.Invoke("Update file unpacked.", -1, io.Info.IP);

            StatusDelegate?.Invoke("\r\nVerifying update file contents...", -1, io.Info.IP);
            // After a one-second pause, the receive timeout is raised to 60 seconds for the
            // verification query alone and then restored.
            System.Threading.Thread.Sleep(1000);
            int oldtimeout = io.ReceiveTimeout;
            io.ReceiveTimeout = 60000;
            string fverify = io.Query("DIAG:UPD:FIRM:ERR?");
            io.ReceiveTimeout = oldtimeout;
            // Verification passes only when the reply contains "No Error"; otherwise the update
            // stops and the reply is shown.
            if (fverify.Contains("No Error"))
            {
                StatusDelegate?.Invoke("Update file contents verified, No Error." + Environment.NewLine, -1, io.Info.IP);
                string update;
                string oldstring = "";
                double prog = 0;

                // Replies are read as "stage, percent" every 50 ms. A "Started" stage is ignored.
                // Each new stage name closes the previous stage and announces itself, and a "Done"
                // stage reports that verifying has finished. A stage containing "error" aborts,
                // but only once an earlier stage has been seen. The loop ends only on the exact
                // reply "Done, 100".
                do
                {
                    System.Threading.Thread.Sleep(50);
                    update = io.Query("DIAG:UPD:FIRM:PROG?");
                    string[] updateary = update.Split(',');
                    if (updateary[0] != "Started")
                    {
                        if (oldstring != updateary[0])
                        {
                            if (oldstring == "")
                            {
                                StatusDelegate?.Invoke(updateary[0] + " Started...", -1, io.Info.IP);
                            }
                            else
                            {
                                if (updateary[0].ToLower().Contains("error"))
                                {
                                    StatusDelegate?.Invoke("An error has occured with error code " + updateary[1] + "." + Environment.NewLine + "Please manually power cycle the instrument." + Environment.NewLine, -2, io.Info.IP);
                                    io.Write("DIAG:UPD:STOP");
                                    io.Close();
                                    return;
                                }
                                if (updateary[0].Contains("Done"))
                                {
                                    StatusDelegate?.Invoke("Verifying Finished." + Environment.NewLine, -1, io.Info.IP);
                                }
                                else
                                {
                                    StatusDelegate?.Invoke(oldstring + " Finished." + Environment.NewLine, -1, io.Info.IP);
                                    StatusDelegate?.Invoke(updateary[0] + " Started...", -1, io.Info.IP);
                                }
                            }
                            oldstring = updateary[0];
                        }
                        // The percent is parsed with en-US rules first, then with the current
                        // culture; "42.5" gives 42 after the int cast. If neither parse succeeds,
                        // a fixed unknown-status message is sent with -1.
                        if (!double.TryParse(updateary[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.GetCultureInfo("en-US"), out prog))
                        {
                            if (!double.TryParse(updateary[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out prog))
                            {
                                StatusDelegate?.Invoke("Unknown status reported", -1, io.Info.IP);
                            }
                            else
                            {
                                StatusDelegate?.Invoke(updateary[0], (int)(prog), io.Info.IP);
                            }
                        }
                        else
                        {
                            StatusDelegate?.Invoke(updateary[0], (int)(prog), io.Info.IP);
                        }
                    }
                } while (update != "Done, 100");

                //Lock the instrument only if the user wants to
                if(string.IsNullOrWhiteSpace(calSecureCode) == false)
                {
                    string lockSCPI = getCalLockSCPI(calSecureCode);
                    if(string.IsNullOrWhiteSpace(lockSCPI) == false)
                    {
                        io.Write(lockSCPI);
                    }
                }

                if (resetInstrument)
                {
                    io.Write("DIAG:FP:PEEK? 2,1,2,1,2");
                }
                else
                {
                    io.Write("DIAG:UPD:REB");
                }
                io.Close();
                return;
            }
            else //File was no good
            {
                io.Write("DIAG:UPD:STOP");
                   StatusDelegate?.Invoke("--------------------ERROR--------------------\r\n" + "The update file may be corrupted. Please re-try the update." + Environment.NewLine + fverify + Environment.NewLine, -2, io.Info.IP);
                io.Close();
                return;
            }
        }

        private void HandleNotEnoughMemory(long requiredSpace)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            string spaceString = "bytes";
            // Sizes are scaled by whole-number division, rounding down: 1,572,864 bytes reads as
            // "1 MB", 2,048 as "2 KB", and 1,023 stays "1023 bytes".
            if (requiredSpace >= (1024 * 1024))
            {
                requiredSpace = requiredSpace / (1024 * 1024);
                spaceString = "MB";
            }
            else if (requiredSpace >= (1024))
            {
                requiredSpace = requiredSpace / (1024);
                spaceString = "KB";
            }
            builder.AppendLine("Insufficient memory on instrument.");
            builder.AppendLine(String.Format("The update needs at least {0} {1} of memory.", requiredSpace, spaceString));
            // The front-panel USB advice appears only for models that set ableToUpdateViaFrontUSB.
            if (ableToUpdateViaFrontUSB)
            {
                builder.AppendLine("Please perform a front panel USB update or delete files in the INT:\\ directory on the instrument and try again.");
                builder.AppendLine("See update instructions or press Update another instrument > Prepare a USB drive for front panel update.");
            }
            else
            {
                builder.AppendLine("Please delete files in the INT:\\ directory on the instrument and try again.");
            }
            // Reported with -2 like the other failures; DoWork closes io after this returns.
            StatusDelegate?.Invoke(builder.ToString(), -2, io.Info.IP);
        }
    }
}
