/*
 * Lets the firmware updater talk to an instrument over either raw TCP sockets or VISA, chosen by
 * Info.Library when Connect runs. Connect must come first. Until then Library is NotSet, and the
 * members that branch on it throw. Writes, reads, status queries and device clear each branch on
 * the library and run under the shared Lock, so one thread's multi-step exchange is not
 * interleaved with another's. C# locks are re-entrant, which lets Query and
 * ReadBinaryDefiniteSizeBlocks call other locked members. Caught I/O errors go through
 * HandleException, which rethrows them, and the two FtpFile methods upload a local file to Info.IP
 * over FTP.
 */
using System;
using System.IO;
using System.Net.Sockets;

using System.Net;

namespace Keysight.FWUpdate
{
	internal class IO
	{
		//Sockets:
		private TcpClient socket;
		private NetworkStream socketStream;

		//VISA:
		private VisaIO visaIO;

		//Common:
		public String ConnectionString;
		public ConnectionInfo Info { get; protected set; }
		public bool IsConnected { get; protected set; }
		/// <summary>
		/// Reads and writes the VISA send-end setting through visaIO, so it needs a VISA
		/// connection.
		/// </summary>
		public bool SendEndEnabled
		{
			get { return visaIO.SendEndEnabledVisa; }
			set { visaIO.SendEndEnabledVisa = value; }
		}

		/// <summary>
		/// Milliseconds, read from or written to whichever transport Connect set up. While Library
		/// is still NotSet, both accessors throw.
		/// </summary>
		public int ReceiveTimeout
		{
			get
			{
				lock (Lock)
				{
					int retTimeout = 0;

					if (Info.Library == IOLibrary.Sockets)
					{
						retTimeout = socket.ReceiveTimeout;
					}
					else if (Info.Library == IOLibrary.VISA)
					{
						retTimeout = visaIO.Timeout;
					}
					else
						throw new Exception("Set initial value in Connect.");

					return retTimeout;
				}
			}

			set
			{
				lock (Lock)
				{
					if (Info.Library == IOLibrary.Sockets)
					{
						socket.ReceiveTimeout = value;
					}
					else if (Info.Library == IOLibrary.VISA)
					{
						visaIO.Timeout = value;
					}
					else
						throw new Exception("Set initial value in Connect.");
				}
			}
		}

		/// <summary>
		/// ConnectSockets reads this flag: when it is false, a failed socket connect returns false
		/// instead of throwing. It defaults to true.
		/// </summary>
		public bool ThrowExceptions;

		//Lock allows you to do multi-step operations (e.g. multiple queries, multiple writes,
		//  multiple queries and writes, stuff like that) without having them mixed up by another
		// thread trying to use the IO object.
		public object Lock { get; private set; }

		/// <summary>
		/// Library starts as NotSet, so members that branch on it throw until Connect replaces
		/// Info.
		/// </summary>
		public IO()
		{
			Info = new ConnectionInfo();
			Info.Library = IOLibrary.NotSet;
			Lock = new Object();
			ThrowExceptions = true;
		}

		//this teardown is not used but shows how to do teardown in this construct.
		~IO()
		{

		}


		//-------------------------------------------------
		//General Communication Public Functions
		//-------------------------------------------------

		public bool Connect(ConnectionInfo info)
		{
			// The caller's settings are adopted first, so every later branch on Info.Library
			// follows them. For VISA, IsConnected is set here. For sockets, ConnectSockets sets
			// it.
			Info = info;

			if (Info.Library == IOLibrary.VISA)
			{
				visaIO = new VisaIO();

				if (visaIO.ConnectVISA(info.ResourceDescriptor, Info.ConnectTimeoutMS, Info.ReceiveTimeoutMS))
				{
					IsConnected = true;
					return true;
				}
				else
					return false;
			}
			else if (Info.Library == IOLibrary.Sockets)
			{
				// IPAddress dials Info.IP. Any other preference dials Info.Hostname.
				String connectionString = ((info.TCPIPPreference == TCPIPPreference.IPAddress) ? Info.IP : Info.Hostname);

				// The resolved address is copied back. With the IPAddress preference, Hostname
				// ends up empty because resolveIPToHostname is false here. With a hostname, IP
				// becomes the first address DNS returns, or empty if it returns none.
				String ip, hostname;
				bool result = ConnectSockets(connectionString, Info.Port,
		   										Info.ConnectTimeoutMS, Info.ReceiveTimeoutMS, false, out ip, out hostname);
				Info.IP = ip;
				Info.Hostname = hostname;
				return result;
			}
			else
				throw new NotImplementedException();
		}

		/// <summary>
		/// Any earlier stream and client are closed first. BeginConnect with WaitOne then caps the
		/// wait for the connect at connectTimeoutMS.
		/// </summary>
		private bool ConnectSockets(String address, int port, int connectTimeoutMS, int receiveTimeoutMS, bool resolveIPToHostname, out String ip, out String hostname)
		{
			hostname = ""; ip = "";
			if (socketStream != null)
			{
				socketStream.Close();
				socketStream.Dispose();
			}
			if (socket != null)
			{
				socket.Close();
				IsConnected = false;
			}
			socket = new TcpClient();
			IAsyncResult connectResult = socket.BeginConnect(address, port, null, null);
			// On timeout only the new client is closed, because the earlier one was already closed
			// above.
			if (!connectResult.AsyncWaitHandle.WaitOne(connectTimeoutMS, true))
			{
				socket.Close();
				if (ThrowExceptions)
					throw new Exception(String.Format("Unable to connect to {0} port {1}.", address, port));
				else
					return false;
			}
			else
			{
				// The handle also signals a connect that failed, such as a refused one.
				try
				{
					socket.EndConnect(connectResult);
				}
				catch (Exception)
				{
					socket.Close();
					if (ThrowExceptions)
						throw;
					else
						return false;
				}
				// For a literal IP, ip is the address itself, and hostname stays empty unless
				// reverse DNS was asked for and succeeds. For a name, hostname is the name and ip
				// is the first address DNS returns.
				if (IsIPAddress(address))
				{
					if (resolveIPToHostname)
					{
						try
						{
							IPHostEntry hostEntry = Dns.GetHostEntry(address);
							hostname = hostEntry.HostName;
						}
						catch (Exception)
						{
							//Keep hostname blank.
						}
					}
					//Ensure IP is set
					ip = address;
				}
				else
				{
					hostname = address;
					//Get all IP addresses:
					IPAddress[] ipAddressArr = Dns.GetHostAddresses(address);
					if (ipAddressArr.Length > 0) ip = ipAddressArr[0].ToString();
				}

				//Set helper:
				ConnectionString = address;
				//-------

				socket.ReceiveTimeout = receiveTimeoutMS;
				// NoDelay turns off Nagle batching so short commands go out at once. Both buffers
				// are 60000 bytes, and writes time out after 10 seconds.
				socket.NoDelay = true;
				socket.ReceiveBufferSize = 60000;
				socket.SendBufferSize = 60000;
				socket.SendTimeout = 10000;

				// The stream is taken after the options are set. Write, Read and their binary
				// forms on sockets all go through it.
				socketStream = socket.GetStream();
				IsConnected = true;
				return true;
			}
		}

		/// <summary>
		/// Releases whatever transport Connect opened. For sockets it nulls both fields, so a later
		/// connect starts clean. With Library NotSet it throws.
		/// </summary>
		public void Close()
		{
			if (Info.Library == IOLibrary.VISA)
			{
				visaIO.CloseVisa();
				IsConnected = false;
			}
			else if (Info.Library == IOLibrary.Sockets)
			{
				socketStream.Close();
				socketStream.Dispose();
				socketStream = null;
				socket.Close();
				socket = null;
				IsConnected = false;
			}
			else
				throw new NotImplementedException();
		}

		/// <summary>
		/// True for any string IPAddress.TryParse accepts, IPv4 or IPv6. Anything else is treated
		/// as a hostname.
		/// </summary>
		public static bool IsIPAddress(String iphostname)
		{
			IPAddress ip;
			return IPAddress.TryParse(iphostname, out ip);
		}

		/// <summary>
		/// The catch blocks of the I/O members below pass their errors here, and this rethrows them
		/// to the caller.
		/// </summary>
		private void HandleException(Exception ex)
		{

			throw ex;
		}

		/// <summary>
		/// On VISA this sends a device clear to the session. On sockets it does nothing.
		/// </summary>
		public void DeviceClear()
		{
			lock (Lock)
			{
				try
				{
				if (Info.Library == IOLibrary.VISA)
				{
					visaIO.Clear();
				}
				else if (Info.Library == IOLibrary.Sockets)
				{
				}
				else
					throw new NotImplementedException();
				}
				catch (Exception ex)
				{
					HandleException(ex);
				}
			}
		}

		/// <summary>
		/// Returns the status byte as a decimal string. VISA reads it through visaIO.ReadSTB, while
		/// sockets send the *stb? query and return its trimmed reply.
		/// </summary>
		public String QuerySTB()
		{
			String retVal = "";
			lock (Lock)
			{
				try
				{
					if (Info.Library == IOLibrary.VISA)
					{
						retVal = visaIO.ReadSTB();
					}
					else if (Info.Library == IOLibrary.Sockets)
					{
						retVal = Query("*stb?");
					}
					else
						throw new NotImplementedException();
				}
				catch (Exception ex)
				{
					HandleException(ex);
				}
			}
			return retVal;
		}

		/// <summary>
		/// This form always appends a newline when the message lacks one.
		/// </summary>
		public bool Write(String format, params object[] args)
		{
			return Write(true, format, args);
		}

		public bool Write(bool appendEndline, String format, params object[] args)
		{
			lock (Lock)
			{

				// Formatting uses String.Format, so literal braces in format must be doubled.
				// Trailing NUL characters are removed before the newline check.
				String message = String.Format(format, args).TrimEnd(new char[] { '\0' });

				// Appending an endline should be default behavior for IO, 
				// so make it behave that way. This can be overridden with
				// the "appendEndline" value or by format strings that already contain new lines...
				if (appendEndline && message[message.Length - 1] != '\n')
				{
					message += "\n";
				}

				try
				{
                    if (Info.Library == IOLibrary.VISA)
                    {
                        visaIO.WriteString(message);
                    }
                    else if (Info.Library == IOLibrary.Sockets)
                    {
                        // Sockets encode as ASCII, so characters above 127 become '?'. The VISA
                        // path encodes with the system default encoding instead.
                        byte[] buffer = System.Text.Encoding.ASCII.GetBytes(message);
                        socketStream.Write(buffer, 0, buffer.Length);
                    }
                    else
                        throw new NotImplementedException();
                }
				catch (Exception ex)
				{
					HandleException(ex);
					return false;
				}
			}
			return true;
		}

		public bool WriteBinary(byte[] data)
		{
			lock (Lock)
			{
				try
				{
                    if (Info.Library == IOLibrary.VISA)
                    {
                        //NI VISA doesn't do well with high byte #:
                        int prevTimeout = visaIO.Timeout;
                        // Raises the VISA timeout to 15 s for the write, and puts the earlier one back
                        // even when the write throws.
                        visaIO.Timeout = 15000;

                        try { visaIO.Write(ref data, data.Length); }
                        finally { visaIO.Timeout = prevTimeout; }
                    }
                    else if (Info.Library == IOLibrary.Sockets)
                    {
                        socketStream.Write(data, 0, data.Length);
                    }
					else
						throw new NotImplementedException();
				}
				catch(Exception ex)
				{
					HandleException(ex);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Builds an IEEE 488.2 definite-length block header: '#', then one digit giving how many
		/// digits the length has, then the length itself. For example, 1234 gives the six bytes
		/// #41234. Lengths of 1000000000 or more have ten digits and throw.
		/// </summary>
		public static byte[] GetBinaryDefiniteSizeBlockHeader(int dataLength)
		{
			int sizeOfLength = dataLength.ToString().Length;
			if (sizeOfLength < 0 || sizeOfLength > 9)
			{
				throw new Exception("Size of Length is out of bounds for WriteBinaryDefiniteSizeBlock.");
			}

			Byte[] blockHeader = new Byte[2 + sizeOfLength];
			blockHeader[0] = System.Text.Encoding.ASCII.GetBytes(new char[] { '#' })[0];
			blockHeader[1] = System.Text.Encoding.ASCII.GetBytes(sizeOfLength.ToString())[0];

			Byte[] dataLengthBytes = System.Text.Encoding.ASCII.GetBytes(dataLength.ToString());
			int i = 2;
			foreach (Byte b in dataLengthBytes)
			{
				blockHeader[i] = b;
				++i;
			}
			return blockHeader;
		}

		/// <summary>
		/// Reads up to 512 bytes and trims trailing newlines.
		/// </summary>
		public String Read()
		{
			return Read(512, true);
		}

		/// <summary>
		/// Returns what a single read yields, up to readCount bytes, which need not be a whole
		/// message. With quiet set, errors are swallowed and an empty string comes back.
		/// </summary>
		public String Read(int readCount, bool trimEndline, bool quiet=false )
		{

			lock (Lock)
			{
				String response = "";

				try
                {
                    if (Info.Library == IOLibrary.VISA)
                    {
                        response = visaIO.ReadString(readCount);
                    }
                    else if (Info.Library == IOLibrary.Sockets)
                    {
                        response = ReadSocket(readCount);
                    }
                    else
                        throw new NotImplementedException();

                    if (trimEndline)
                    {
                        response = response.TrimEnd(new char[] { '\n' });
                    }
                }

                catch (Exception ex)
				{
                    if (!quiet)
                    {
                        // A socket timeout with this wording is reported as a lost connection
                        // rather than as the raw exception.
                        if (ex.ToString().Contains("connected host has failed to respond."))
                        {

                            HandleException(new Exception("Device Connection Has Been Lost!"));
                        }
                        HandleException(ex);
                    }
				}

				return response;
			}
		}

		/// <summary>
		/// Makes one Read call, so the text can be shorter than readCount or split across calls.
		/// The unfilled zero tail of the buffer is trimmed away as NULs.
		/// </summary>
		protected String ReadSocket(int readCount)
		{
			Byte[] bytes = new Byte[readCount];
			socketStream.Read(bytes, 0, readCount);
			return System.Text.Encoding.ASCII.GetString(bytes).TrimEnd(new char[] { '\0' });
		}

		//Read a byte array (binary data) until a certain count has been read.
		public Byte[] ReadBinary(int readCount)
		{
			lock (Lock)
			{
				byte[] response = null;

				try
                {
                    // The VISA path throws unless exactly readCount bytes arrive, and the socket
                    // path loops until they do.
                    if (Info.Library == IOLibrary.VISA)
                    {
                        response = visaIO.Read(readCount);
                    }
                    else if (Info.Library == IOLibrary.Sockets)
                    {
                        response = ReadSocketBinary(readCount);
                    }
                    else
                        throw new NotImplementedException();
                }
                catch (Exception ex)
                {
					HandleException(ex);
				}

				return response;
			}
		}

		/// <summary>
		/// Loops because NetworkStream.Read can return fewer bytes than asked for. Each pass asks
		/// only for what is left, so the total never goes over readCount. A pass that reads nothing
		/// means the instrument closed the connection, and throws.
		/// </summary>
		protected Byte[] ReadSocketBinary(int readCount)
		{
			Byte[] bytes = new Byte[readCount];
			int dataReadTotal = 0;
			do
			{
				int dataRead = socketStream.Read(bytes, dataReadTotal, (bytes.Length - dataReadTotal));
				// With readCount 0, the single Read asks for nothing and returns 0. The readCount
				// test lets that case end with an empty array instead of throwing.
				if (dataRead == 0 && readCount > 0)
				{
					throw new Exception("Device Connection Has Been Lost!");
				}
				dataReadTotal += dataRead;
			} while (dataReadTotal < readCount);  //loop until we've read the right amount of bytes (but no more)...

			if (dataReadTotal != readCount)
			{
				throw new Exception("read more bytes than expected.");
			}

			return bytes;
		}

		/// <summary>
		/// Parses blocksCount definite-length blocks in the format GetBinaryDefiniteSizeBlockHeader
		/// writes, separated by commas and ending in a newline. For example, with 2 blocks the
		/// input #15hello,#10 followed by a newline gives the bytes of hello and an empty array.
		/// </summary>
		public Byte[][] ReadBinaryDefiniteSizeBlocks(int blocksCount)
		{
			lock (Lock)
			{
				Byte[][] blocks = new Byte[blocksCount][];
				Byte[] data;
				Byte[] oneByte = new Byte[1];
                try
				{
					int sizeOfLength;
					int lengthDigit;
					for (int i = 0; i < blocksCount; i++)
					{
						//Confirm first two characters are "#" followed by the length...
						data = ReadBinary(2);

                        // 35 is the ASCII code for '#'.
                        if (data[0] != 35)
                        {
                            throw new Exception("Unexpected block header.");
						}

						//Number of digits defining the field length of the block data
						oneByte[0] = data[1];
						// A non-digit here makes Int32.Parse throw, and that exception goes
						// through HandleException below.
						sizeOfLength = Int32.Parse(System.Text.Encoding.ASCII.GetString(oneByte));
						if (sizeOfLength < 0 || sizeOfLength > 9)
						{
							throw new Exception("Unexpected size of length string.");
						}

						//Number of bytes expected in the data block
						data = ReadBinary(sizeOfLength);
						lengthDigit = Int32.Parse(System.Text.Encoding.ASCII.GetString(data));

						//Next load all the binary bytes:
						blocks[i] = (lengthDigit > 0 ? this.ReadBinary(lengthDigit) : new Byte[] { });

						//Read either a comma or a line endline for separation.
                        if (i != (blocksCount - 1))
                        {
							//Read the comma
							oneByte = ReadBinary(1);
							if (oneByte[0] != (Byte)',')
							{
								throw new Exception("Comma not found.");
							}

                        }
                        else
                        {
                            // Read trailing endline
                            oneByte = ReadBinary(1);
                            if (oneByte[0] != System.Text.Encoding.ASCII.GetBytes(new char[] { '\n' })[0])
                            {
                               throw new Exception("Trailing endline not found in binary block");
                            }
                        }

					}
				}
                catch (Exception ex)
				{
					HandleException(ex);
				}

				return blocks;
			}
		}

        /// <summary>
        /// Lock is held across the write and the read, so another thread cannot slip a command
        /// between them.
        /// </summary>
        public String Query(bool writeAppendEndline, int readCount, bool readTrimEndline, String format, params object[] args)
		{
			lock (Lock)
			{
				String commandString = String.Format(format, args);

				Write(writeAppendEndline, commandString);
				return Read(readCount, readTrimEndline);
			}
		}

		/// <summary>
		/// Drains the instrument's error queue by sending SYST:ERR? until a reply starts with +0,
		/// which is how the no-error entry begins. Returns false if a write reports failure.
		/// </summary>
		public Boolean clearErrors(bool quiet = false)
		{
			String result = "";
			while (!result.StartsWith("+0,"))
			{
				if (!Write(true, "SYST:ERR?")) return false;
				result = Read(512, true, quiet);
			}
			return true;
		}

		public String Query(String format, params object[] args)
		{
			return Query(true, 512, true, format, args);
		}

		/// <summary>
		/// Uploads the file to the FTP root of Info.IP under its local name, using binary mode,
		/// active mode, no proxy and 2048-byte chunks. On error both streams are closed and the
		/// exception is rethrown.
		/// </summary>
		public void FtpFile(string filename)
		{
			FileInfo fileInfo = new FileInfo(filename);

			string uri = "ftp://" + Info.IP + "/" + fileInfo.Name;
			FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(new Uri(uri));
			ftpRequest.ContentLength = fileInfo.Length;
			ftpRequest.UseBinary = true;
			ftpRequest.KeepAlive = false;
			ftpRequest.Proxy = null;
			ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;
			ftpRequest.UsePassive = false;
			int bufferSize = 2048;
			byte[] buffer = new byte[bufferSize];
			FileStream file = null;
			Stream requestStream = null;

			try
			{
				file = fileInfo.OpenRead();
				requestStream = ftpRequest.GetRequestStream();

				//Load the file with the upgrade payload:
				int dataread = file.Read(buffer, 0, bufferSize);
				while (dataread != 0)
				{
					requestStream.Write(buffer, 0, dataread);		//send a chunk
					dataread = file.Read(buffer, 0, bufferSize);
				}
			}
			catch (Exception e)
			{
				if (requestStream != null)
				{
					requestStream.Flush();
					requestStream.Dispose();
					requestStream.Close();
				}
				if (file != null)
				{
					file.Flush();
					file.Dispose();
					file.Close();
				}
				throw e;
			}

			requestStream.Flush();
			requestStream.Dispose();
			requestStream.Close();
			file.Flush();
			file.Dispose();
			file.Close();
		}

		/// <summary>
		/// Does the same upload under remoteImagefilename. Before each chunk it reports to
		/// StatusDelegate, when one is given, with a message, a percentage and Info.IP.
		/// </summary>
		public void FtpFile(string filename, string remoteImagefilename, FWUpdate.DelegateStatus StatusDelegate)
		{
			FileInfo fileInfo = new FileInfo(filename);

			string uri = "ftp://" + Info.IP + "/" + remoteImagefilename;
			FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(new Uri(uri));
			ftpRequest.ContentLength = fileInfo.Length;
			ftpRequest.UseBinary = true;
			ftpRequest.KeepAlive = false;
			ftpRequest.Proxy = null;
			ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;
			ftpRequest.UsePassive = false;
			int bufferSize = 2048;
			byte[] buffer = new byte[bufferSize];
			FileStream file = null;
			Stream requestStream = null;

			try
			{
				file = fileInfo.OpenRead();
				requestStream = ftpRequest.GetRequestStream();

				// Keep track of file copy status...
				int dataread = 0;
				// Integer division before the cast. For example, a 10000-byte file gives 4, and
				// with 5 chunks the reports run 0, 25, 50, 75, 100. A file under one chunk counts 1.
				double loadCount = Math.Max(file.Length / bufferSize, 1);
				int loadCountElapsed = 0;

				dataread = file.Read(buffer, 0, bufferSize);
				while (dataread != 0)
				{
					if (StatusDelegate != null) StatusDelegate("Copying...", (int)((loadCountElapsed / loadCount) * 100), Info.IP);
					loadCountElapsed += 1;

					requestStream.Write(buffer, 0, dataread);		//send a chunk
					dataread = file.Read(buffer, 0, bufferSize);

				}
			}
			catch (Exception e)
			{
				if (requestStream != null)
				{
					requestStream.Flush();
					requestStream.Close();
				}
				if (file != null)
				{
					file.Flush();
					file.Close();
				}
				throw e;
			}

			requestStream.Flush();
			requestStream.Close();
			file.Flush();
			file.Close();
		}
	}
}
