// Stand-in for an RP7978A/RP7979A instrument, not the device: a SCPI server on TCP port 5025 and
// an FTP server on port 21 (active mode) that answer the commands the library sends, hold LAN
// settings, an error queue, an admin password and one update session, and keep the files sent
// by FTP so that the update can be checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace StandIn
{
    public class InstrumentStandIn : IDisposable
    {
        public string Maker { get; set; } = "Keysight Technologies";
        public string Model { get; set; } = "RP7978A";
        public string Serial { get; set; } = "MY56000123";
        public string Revision { get; set; } = "1.0.0";
        public string AdminPassword { get; set; } = "";
        public long FreeSpace { get; set; } = 256L * 1024 * 1024;
        public bool OutputOn { get; set; }
        public bool RecoveryImage { get; set; }
        public string MacAddress { get; set; } = "00-30-D3-2A-10-5C";

        /// <summary>LAN settings in force, by the SCPI node that reads and sets each.</summary>
        public Dictionary<string, string> Lan { get; } = new Dictionary<string, string>
        {
            ["DHCP"] = "0", ["IPADdress"] = "127.0.0.1", ["SMASk"] = "255.0.0.0", ["GATeway"] = "127.0.0.254", ["DNS"] = "127.0.0.53"
        };

        /// <summary>Files stored by FTP, by name.</summary>
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Where each SCPI line received goes, when set.</summary>
        public Action<string> Log { get; set; }

        private static readonly string[] ProgressReplies = { "Started, 0", "Erasing, 40", "Erasing, 100", "Writing, 50", "Writing, 100", "Done, 100" };
        private readonly Dictionary<string, string> pendingLan = new Dictionary<string, string>();
        private readonly Queue<string> errors = new Queue<string>();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly List<TcpListener> listeners = new List<TcpListener>();
        private bool adminLoggedIn;
        private bool updating;
        private string imageName;
        private int progress;

        public InstrumentStandIn Start()
        {
            Listen(5025, ServeScpi);
            Listen(21, ServeFtp);
            return this;
        }

        public void Dispose()
        {
            lock (clients)
            {
                listeners.ForEach(listener => listener.Stop());
                clients.ForEach(client => client.Close());
            }
        }

        private void Listen(int port, Action<NetworkStream> serve)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            listeners.Add(listener);
            Run(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients) { clients.Add(client); }
                    Run(() => { using (client) { serve(client.GetStream()); } });
                }
            });
        }

        /// <summary>
        /// A thread that ends quietly when its connection or listener is closed.
        /// </summary>
        private static void Run(Action work)
        {
            new Thread(() => { try { work(); } catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException) { } }) { IsBackground = true }.Start();
        }

        private static void Send(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private void ServeScpi(NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                Log?.Invoke(line);
                // The whole line runs as one command, although SCPI allows several commands on one
                // line joined by semicolons; this class does not split them.
                string reply = Execute(line.Trim());
                if (reply != null) { Send(stream, reply + "\n"); }
            }
        }

        /// <summary>
        /// Whether a header matches a SCPI pattern such as "SYSTem:ERRor?": each node in its short
        /// form (the capitals) or its long form, in any case.
        /// </summary>
        private static bool Is(string header, string pattern)
        {
            // A header with a leading colon, which SCPI allows, gives an empty first node here and
            // matches no pattern.
            string[] nodes = header.ToUpperInvariant().Split(':');
            string[] patterns = pattern.Split(':');
            return nodes.Length == patterns.Length && nodes.Zip(patterns, (node, p) =>
                node == p.ToUpperInvariant() || node == new string(p.Where(c => !char.IsLower(c)).ToArray())).All(match => match);
        }

        /// <summary>
        /// Runs one command line and returns its reply, or null for a command without one.
        /// </summary>
        private string Execute(string line)
        {
            int space = line.IndexOf(' ');
            string header = space < 0 ? line : line.Substring(0, space);
            string argument = space < 0 ? "" : line.Substring(space + 1).Trim();
            lock (this)
            {
                foreach (string setting in Lan.Keys.ToList())
                {
                    if (Is(header, "SYSTem:COMMunicate:LAN:" + setting + "?")) { return setting == "DHCP" ? Lan[setting] : "\"" + Lan[setting] + "\""; }
                    if (Is(header, "SYSTem:COMMunicate:LAN:" + setting)) { pendingLan[setting] = argument.Trim('"'); return null; }
                }
                if (Is(header, "*IDN?")) { return string.Join(",", Maker, Model, Serial, Revision); }
                if (Is(header, "SYSTem:COMMunicate:LAN:MAC?")) { return "\"" + MacAddress + "\""; }
                if (Is(header, "SYSTem:COMMunicate:LAN:UPDate"))
                {
                    foreach (var setting in pendingLan) { Lan[setting.Key] = setting.Value; }
                    pendingLan.Clear();
                    return null;
                }
                if (Is(header, "OUTPut?")) { return OutputOn ? "1" : "0"; }
                if (Is(header, "SYSTem:ERRor?")) { return errors.Count > 0 ? errors.Dequeue() : "+0,\"No error\""; }
                if (Is(header, "DIAGnostic:UPDate:DIRectory?")) { return UpdateDirectory; }
                if (Is(header, "DIAGnostic:UPDate:ENABle?")) { return AdminPassword == "" || adminLoggedIn ? "1" : "0"; }
                if (Is(header, "CALibrate:STATe"))
                {
                    string[] parts = argument.Split(new[] { ',' }, 2);
                    if (parts.Length == 2 && parts[0].Trim().ToUpperInvariant() == "ON" && parts[1].Trim() == AdminPassword) { adminLoggedIn = true; }
                    else { errors.Enqueue("-224,\"Illegal parameter value\""); }
                    return null;
                }
                if (Is(header, "DIAGnostic:UPDate:STARt?"))
                {
                    if (updating) { return "+0"; }
                    updating = true;
                    Files.Clear();
                    imageName = null;
                    progress = 0;
                    return "+1";
                }
                if (Is(header, "DIAGnostic:UPDate:STOP")) { updating = false; return null; }
                if (Is(header, "DIAGnostic:UPDate:FSPace?")) { return FreeSpace.ToString(); }
                if (Is(header, "DIAGnostic:UPDate:NKBIN"))
                {
                    string path = argument.Trim('"');
                    imageName = path.Substring(path.LastIndexOf('\\') + 1);
                    return null;
                }
                if (Is(header, "DIAGnostic:UPDate:FIRMware:ERRor?")) { return VerifyFiles(); }
                if (Is(header, "DIAGnostic:UPDate:FIRMware:PROGress?")) { return ProgressReplies[Math.Min(progress++, ProgressReplies.Length - 1)]; }
                if (Is(header, "DIAGnostic:UPDate:REBoot"))
                {
                    Revision = BuildXmlElement("fwversion") ?? Revision;
                    updating = false;
                    return null;
                }
                errors.Enqueue("-113,\"Undefined header\"");
                return null;
            }
        }

        private string UpdateDirectory => RecoveryImage ? "\\Temp\\Update\\" : "\\Flash\\Update\\";

        private string BuildXmlElement(string name)
        {
            if (!Files.TryGetValue("build.xml", out byte[] xml)) { return null; }
            return XDocument.Parse(Encoding.UTF8.GetString(xml)).Descendants(name).FirstOrDefault()?.Value;
        }

        private string VerifyFiles()
        {
            if (!Files.ContainsKey("build.xml")) { return "Missing build.xml"; }
            if (imageName == null || !Files.TryGetValue(imageName, out byte[] image)) { return "Missing image " + imageName; }
            string md5 = BuildXmlElement("md5hash");
            if (md5 != null && !md5.Trim().Equals(Convert.ToHexString(MD5.HashData(image)), StringComparison.OrdinalIgnoreCase))
            {
                return "Image checksum does not match build.xml";
            }
            return "No Error";
        }

        private void ServeFtp(NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            IPEndPoint dataPort = null;
            Send(stream, "220 Instrument stand-in FTP ready\r\n");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                int space = line.IndexOf(' ');
                string verb = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
                string argument = space < 0 ? "" : line.Substring(space + 1);
                switch (verb)
                {
                    case "USER": Send(stream, "331 Password required\r\n"); break;
                    case "PASS": Send(stream, "230 Logged in\r\n"); break;
                    case "OPTS": Send(stream, "200 OK\r\n"); break;
                    case "PWD": Send(stream, "257 \"/\" is the current directory\r\n"); break;
                    case "TYPE": Send(stream, "200 Type set to " + argument + "\r\n"); break;
                    case "PORT":
                        int[] numbers = argument.Split(',').Select(int.Parse).ToArray();
                        dataPort = new IPEndPoint(IPAddress.Parse(string.Join(".", numbers.Take(4))), numbers[4] * 256 + numbers[5]);
                        Send(stream, "200 PORT command successful\r\n");
                        break;
                    case "STOR":
                        if (dataPort == null) { Send(stream, "425 Use PORT first\r\n"); break; }
                        Send(stream, "150 Opening data connection\r\n");
                        var content = new MemoryStream();
                        using (var data = new TcpClient())
                        {
                            data.Connect(dataPort);
                            data.GetStream().CopyTo(content);
                        }
                        lock (this) { Files[argument.TrimStart('/')] = content.ToArray(); }
                        dataPort = null;
                        Send(stream, "226 Transfer complete\r\n");
                        break;
                    case "QUIT": Send(stream, "221 Goodbye\r\n"); return;
                    default: Send(stream, "502 Command not implemented\r\n"); break;
                }
            }
        }
    }
}
