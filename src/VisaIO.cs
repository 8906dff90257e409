/*
 * Wraps the VISA C library, reached through visa32, for one instrument session: a default resource
 * manager and a session handle. ConnectVISA opens both and CloseVisa releases them. IO creates one
 * of these per VISA Connect and routes its VISA branches through the timeout and send-end
 * properties and the read, write, clear and status-byte methods here. ConnectVISA first opens the
 * descriptor directly and, if that fails, searches the INSTR resources for a name that contains
 * it. Reads and writes check the returned status, where negative means failure, and throw with
 * that code.
 */
using System;
using System.Text;

namespace Keysight.FWUpdate
{
	/// <summary>
	/// Derives from IO, so each instance has its own ThrowExceptions, set to true by the base
	/// constructor. The connect checks below read that inherited field.
	/// </summary>
	class VisaIO : IO
    {
        /// <summary>
        /// VISA handles, where -1 means not open. ConnectVISA and CloseVisa rely on that value to
        /// know what to close.
        /// </summary>
        int resourceManager = -1;
        int session = -1;
        /// <summary>
        /// Status of the last VISA call. Negative values are errors.
        /// </summary>
        int viError;

        public bool ConnectVISA(String resourceDescriptor, int connectTimeoutMS, int receiveTimeoutMS)
        {
			try
			{
				//Clear out sessions in case they already connected or got connected to partially:
				if (session != -1)
                {
                    visa32.viClose(session);
                }
                if (resourceManager != -1)
                {
                    visa32.viClose(resourceManager);
                }

                viError = visa32.viOpenDefaultRM(out resourceManager);
                if (viError < 0)
                {
					if (ThrowExceptions)
						throw new Exception(String.Format("Unable to connect to {0}.", resourceDescriptor));
					else
						return false;
				}

                // A direct open is tried first. The resource list is searched only if that open
                // fails.
                viError = visa32.viOpen(resourceManager, resourceDescriptor, 0, connectTimeoutMS, out session);
                // Keysight DSO9000: The viOpen may return a successful error code the FIRST time you connect, but still fail on subsequent tries,
                // so we need the resources list to match the FIRST RESOURCE FOR A MATCHING SEARCH, and connect based on that resource.
                if (viError < 0)
                {
                    Int32 resourceCount;
                    Int32 findListHandle;
                    StringBuilder resourceFound = new StringBuilder(512);

                    // viFindRsrc fills resourceFound with the first matching INSTR resource and
                    // resourceCount with how many matched. viFindNext then steps through the rest.
                    viError = visa32.viFindRsrc(resourceManager, "?*INSTR", out findListHandle, out resourceCount, resourceFound);
                    if (viError < 0)
                    {
                        visa32.viClose(resourceManager);
						if (ThrowExceptions)
							throw new Exception(String.Format("Unable to connect to {0}.", resourceDescriptor));
						else
							return false;
					}
                    else
                    {
                        Boolean success = false;
                        // A match is any resource string that contains the given descriptor as a
                        // substring, so the first listed resource that includes it is chosen.
                        if (resourceFound.ToString().Contains(resourceDescriptor))
                        {
                            viError = visa32.viOpen(resourceManager, resourceFound.ToString(), 0, connectTimeoutMS, out session);
                            if (viError < 0)
                            {
                                StringBuilder viStatus = new StringBuilder(256);
                                visa32.viStatusDesc(resourceManager, viError, viStatus);
                                if (ThrowExceptions)
									throw new Exception(String.Format("Unable to connect to {0}.\r\n{1}", resourceDescriptor, viStatus));
								else
									return false;
							}
                            success = true;
                        }

                        // The decrement comes first: with resourceCount 3, the loop visits the
                        // second and third entries and then stops.
                        while (((--resourceCount) > 0) && !success)
                        {
                            viError = visa32.viFindNext(findListHandle, resourceFound);
                            if (viError < 0)
                            {
                                visa32.viClose(resourceManager);
								if (ThrowExceptions)
									throw new Exception(String.Format("Unable to connect to {0}.", resourceDescriptor));
								else
									return false;
							}

                            // Connect to the first instance -- if it was found in current list.
                            if (resourceFound.ToString().Contains(resourceDescriptor))
                            {
                                viError = visa32.viOpen(resourceManager, resourceFound.ToString(), 0, connectTimeoutMS, out session);
                                if (viError < 0)
                                {
                                    StringBuilder viStatus = new StringBuilder(256);
                                    visa32.viStatusDesc(resourceManager, viError, viStatus);
                                    visa32.viClose(resourceManager);
									if (ThrowExceptions)
										throw new Exception(String.Format("Unable to connect to {0}.\r\n{1}", resourceDescriptor, viStatus));
									else
										return false;
								}
								success = true;
								break;
                            }
                            else if (resourceCount == 1)
                            {
                                // Reached when the last listed entry did not match either.
                                visa32.viClose(resourceManager);
								if (ThrowExceptions)
									throw new Exception(String.Format("Unable to connect to {0}.", resourceDescriptor));
								else
									return false;
							}
						}

                        // A single resource that does not match leaves the loop above unrun.
                        if (!success)
                        {
                            visa32.viClose(resourceManager);
							if (ThrowExceptions)
								throw new Exception(String.Format("Unable to connect to {0}.", resourceDescriptor));
							else
								return false;
						}
                        visa32.viClose(findListHandle);
                    }
                }
				//End Keysight DSO9000 fix
            }
			catch (Exception ex)
			{
				// Messages that already say Unable to connect are rethrown unchanged. Others are
				// rethrown with the descriptor added in front.
				if (ThrowExceptions)
				{
					if (!ex.Message.Contains("Unable to connect"))
						throw new Exception(String.Format("Unable to connect to {0}.\r\n{1}", resourceDescriptor, ex.Message));
					else
						throw ex;
				}
				else
					return false;
			}

			//Set helper:
			this.ConnectionString = resourceDescriptor;
			//-------

			visa32.viSetAttribute(session, VisaAttributes.VI_ATTR_TMO_VALUE, receiveTimeoutMS);

            // viParseRsrcEx expands the descriptor, resolving any alias, so a SOCKET resource is
            // recognized even when it is named by an alias.
            Int16 retIntfType=0, retIntfNum=0;
            StringBuilder rsrcClass = new StringBuilder(100), expandedUnaliasedName = new StringBuilder(100), aliasIfExists = new StringBuilder(100);
            visa32.viParseRsrcEx(resourceManager, resourceDescriptor, ref retIntfType, ref retIntfNum, rsrcClass, expandedUnaliasedName, aliasIfExists);

            // Raw socket sessions get the termination character enabled, so a read ends at that
            // character instead of running to count or timing out.
            if (expandedUnaliasedName.ToString().ToLower().Contains("socket"))
            {
                visa32.viSetAttribute(session, VisaAttributes.VI_ATTR_TERMCHAR_EN, 1);
            }

			return true;
        }

        /// <summary>
        /// VI_ATTR_SEND_END_EN decides whether END is asserted with the last byte of each write. It
        /// is stored as a byte and read back as a bool.
        /// </summary>
        public bool SendEndEnabledVisa
        {
            get
            {
                byte sendEnd;
                visa32.viGetAttribute(session, VisaAttributes.VI_ATTR_SEND_END_EN, out sendEnd);
                return Convert.ToBoolean(sendEnd);
            }
            set { visa32.viSetAttribute(session, VisaAttributes.VI_ATTR_SEND_END_EN, Convert.ToByte(value)); }
        }

        /// <summary>
        /// The session's I/O timeout in milliseconds. IO.WriteBinary raises it around long binary
        /// writes.
        /// </summary>
        public int Timeout
        {
            get
            {
                int timeout = 0;
                visa32.viGetAttribute(session, VisaAttributes.VI_ATTR_TMO_VALUE, out timeout);
                return timeout;
            }
            set
            {
                visa32.viSetAttribute(session, VisaAttributes.VI_ATTR_TMO_VALUE, value);
            }
        }

        /// <summary>
        /// Closes the session before its resource manager and sets both handles back to -1.
        /// </summary>
        public void CloseVisa()
        {
            visa32.viClose(session);
            session = -1;
            visa32.viClose(resourceManager);
            resourceManager = -1;
        }

        public void Clear()
        {
            visa32.viClear(session);
        }

        //query STB register
        public String ReadSTB()
        {
            // A negative status throws with the raw code. Otherwise the byte is returned as a
            // decimal string.
            Int16 stb = 0;
            viError = visa32.viReadSTB(session, ref stb);
            if (viError < 0)
            {
                throw new Exception(String.Format("Error reading STB from instrument: viError = {0}", viError));
            }
            return stb.ToString();
        }
		//Read (and trim) 'count' sized strings:
		public String ReadString(int count)
		{
            // viRead may stop before count bytes, for example at END or the termination character.
            Byte[] rxBuffer = new Byte[count];
            int readbytecount;

            viError = visa32.viRead(session, rxBuffer, count, out readbytecount);
            if (viError < 0)	                        //<-- Don't check the byte count match since
		    {									        //     now this is not an exact count read.
		        throw new Exception(String.Format("Error reading from instrument: viError = {0}", viError));
		    }

			// Decodes only the readbytecount bytes read, so the unused part of the buffer is left out.
			return System.Text.Encoding.Default.GetString(rxBuffer, 0, readbytecount);
        }

		public void WriteString(String cmd)
		{
            // Throws unless every byte was written and the status is not negative.
            Byte[] bytes = Encoding.Default.GetBytes(cmd);
            Int32 writtenbytecount=0;

            viError = visa32.viWrite(session, bytes, bytes.Length, out writtenbytecount);
            if ((writtenbytecount != (bytes.Length)) || (viError < 0))
            {
                throw new Exception(String.Format("Error writing string to the instrument: viError = {0}", viError));
            }
		}

		/// <summary>
		/// Sends the first count bytes of buffer. A short write throws even when the status is not
		/// an error.
		/// </summary>
		public void Write(ref byte[] buffer, int count)
		{
            int writtenbytecount = 0;
            viError = visa32.viWrite(session, buffer, count, out writtenbytecount);
            if ((writtenbytecount != count) || (viError < 0))
            {
                throw new System.Exception(String.Format("Error writing to instrument: viError = {0}", viError));
            }
		}

        //read a bunch of raw bytes
		//you must read exact count to avoid a timeout condition.
        public Byte[] Read(int count)
        {
            // A short read throws even when the status is not an error.
            Byte[] rxBuffer = new Byte[count];
            int readbytecount;
            viError = visa32.viRead(session, rxBuffer, count, out readbytecount);
            if ((readbytecount != count) || (viError < 0))
            {
                throw new Exception(String.Format("Error reading from instrument: viError = {0}", viError));
            }

            return rxBuffer;
        }
    }
}
