// Stand-in for the IPC library IPCLib (class CIPC) with the members that the WCM service calls.
// Each party named in the address file (lines "NAME ADDRESS PORT") listens on its port; a party
// sends on a link it opens to the other's port, introduced by its own name, and receives on the
// links that others open to it. A packet travels as a 2-byte little-endian length and its bytes.
// No call blocks: Gestore_SPX does the accepting, connecting and reading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IPCLib
{
    public class CIPC
    {
        /// <summary>
        /// Name of the sender that ReceiveData accepts from any party.
        /// </summary>
        private const string AnySender = "anysender";

        /// <summary>
        /// How long a failed connection waits before the next try.
        /// </summary>
        private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(1);

        private readonly int _maxMessageSize;
        private readonly Dictionary<string, IPEndPoint> _parties = new Dictionary<string, IPEndPoint>();
        private readonly Dictionary<string, Link> _outLinks = new Dictionary<string, Link>();
        private readonly List<Link> _inLinks = new List<Link>();
        private readonly List<KeyValuePair<string, byte[]>> _received = new List<KeyValuePair<string, byte[]>>();
        private string _traceFile;
        private string _error = string.Empty;
        private string _myName;
        private TcpListener _listener;

        /// <summary>
        /// The address file.
        /// </summary>
        public string strInitFile;

        /// <param name="maxMessageSize">Largest packet sent or received, in bytes.</param>
        public CIPC(int maxMessageSize)
        {
            _maxMessageSize = maxMessageSize;
        }

        /// <summary>
        /// Appends a trace of link events and packets to the file.
        /// </summary>
        public void EnableTraceSuFile(string path)
        {
            _traceFile = path;
        }

        /// <summary>
        /// Logs on as myName: clears all links and listens on the port of myName in the address file.
        /// </summary>
        /// <returns>0 on success, else non-zero with the reason in GetError_SPX()</returns>
        public int Init_SPX(string myName)
        {
            Close_SPX();
            _myName = myName;
            try
            {
                foreach (string line in File.ReadAllLines(strInitFile))
                {
                    string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length == 3 && !fields[0].StartsWith("#"))
                        _parties[fields[0]] = new IPEndPoint(IPAddress.Parse(fields[1]), int.Parse(fields[2]));
                }
            }
            catch (Exception ex)
            {
                return Fail(1, "unable to read " + strInitFile + ": " + ex.Message);
            }
            if (!_parties.ContainsKey(myName))
                return Fail(2, myName + " is not in " + strInitFile);
            try
            {
                _listener = new TcpListener(_parties[myName]);
                _listener.Start();
            }
            catch (Exception ex)
            {
                return Fail(3, "unable to listen on " + _parties[myName] + ": " + ex.Message);
            }
            foreach (string name in _parties.Keys.Where(n => n != myName))
                _outLinks[name] = new Link(name);
            Trace(myName + " listening on " + _parties[myName]);
            return 0;
        }

        /// <summary>
        /// The reason of the last failure.
        /// </summary>
        public string GetError_SPX()
        {
            return _error;
        }

        /// <summary>
        /// Periodic housekeeping: accepts and opens links and reads what arrived.
        /// </summary>
        public void Gestore_SPX()
        {
            if (_listener == null)
                return;

            while (_listener.Pending())
                _inLinks.Add(new Link(null) { Client = _listener.AcceptTcpClient() });

            foreach (Link link in _outLinks.Values)
            {
                if (link.Client != null && link.IsClosed())
                    Drop(link, "link to " + link.Name + " down");
                if (link.Client == null && link.Connecting == null && DateTime.Now >= link.NextTry)
                {
                    link.Client = new TcpClient();
                    link.Connecting = link.Client.BeginConnect(_parties[link.Name].Address, _parties[link.Name].Port, null, null);
                }
                else if (link.Connecting != null && link.Connecting.IsCompleted)
                {
                    try
                    {
                        link.Client.EndConnect(link.Connecting);
                        link.Connecting = null;
                        Write(link, Encoding.ASCII.GetBytes(_myName), _myName.Length);
                        Trace("link to " + link.Name + " up");
                    }
                    catch (Exception)
                    {
                        Drop(link, null);
                    }
                }
            }

            foreach (Link link in _inLinks.ToList())
                Read(link);
        }

        /// <summary>
        /// Takes the next waiting packet from sender, or from any party with "anysender".
        /// </summary>
        /// <returns>the packet's length, 0 when none is waiting</returns>
        public int ReceiveData(out byte[] packet, string sender)
        {
            int index = _received.FindIndex(p => sender == AnySender || p.Key == sender);
            if (index < 0)
            {
                packet = null;
                return 0;
            }
            packet = _received[index].Value;
            _received.RemoveAt(index);
            return packet.Length;
        }

        /// <summary>
        /// Sends the first length bytes of packet to destination.
        /// </summary>
        /// <returns>0 when sent, else non-zero with the reason in GetError_SPX()</returns>
        public int SendData(byte[] packet, int length, string destination)
        {
            Link link;
            if (!_outLinks.TryGetValue(destination, out link) || !link.IsUp)
                return Fail(1, "no link to " + destination + ", packet dropped");
            if (length > _maxMessageSize)
                return Fail(2, "packet of " + length + " bytes is over " + _maxMessageSize + ", dropped");
            try
            {
                Write(link, packet, length);
            }
            catch (Exception ex)
            {
                Drop(link, "link to " + destination + " down: " + ex.Message);
                return Fail(3, "unable to send to " + destination);
            }
            Trace("sent to " + destination + " " + length + " bytes: " + BitConverter.ToString(packet, 0, length).Replace("-", ""));
            return 0;
        }

        /// <summary>
        /// 1 while the link to name is up, else 0.
        /// </summary>
        public int Info_SPX(string name)
        {
            Link link;
            return _outLinks.TryGetValue(name, out link) && link.IsUp ? 1 : 0;
        }

        /// <summary>
        /// Logs out: closes every link and stops listening.
        /// </summary>
        public void Close_SPX()
        {
            foreach (Link link in _outLinks.Values.Concat(_inLinks))
                link.Client?.Close();
            _outLinks.Clear();
            _inLinks.Clear();
            _parties.Clear();
            if (_listener != null)
            {
                _listener.Stop();
                _listener = null;
                Trace(_myName + " closed");
            }
        }

        private void Read(Link link)
        {
            try
            {
                Socket socket = link.Client.Client;
                if (link.IsClosed())
                    throw new IOException("closed by the other side");
                while (socket.Available > 0)
                {
                    byte[] chunk = new byte[socket.Available];
                    link.Buffer.AddRange(chunk.Take(socket.Receive(chunk)));
                }
                while (link.Buffer.Count >= 2)
                {
                    int length = link.Buffer[0] | (link.Buffer[1] << 8);
                    if (length > _maxMessageSize)
                        throw new InvalidDataException("packet of " + length + " bytes is over " + _maxMessageSize);
                    if (link.Buffer.Count < 2 + length)
                        break;
                    byte[] packet = link.Buffer.Skip(2).Take(length).ToArray();
                    link.Buffer.RemoveRange(0, 2 + length);
                    if (link.Name == null)
                    {
                        link.Name = Encoding.ASCII.GetString(packet);
                        Trace("link from " + link.Name + " up");
                        continue;
                    }
                    _received.Add(new KeyValuePair<string, byte[]>(link.Name, packet));
                    Trace("received from " + link.Name + " " + length + " bytes: " + BitConverter.ToString(packet).Replace("-", ""));
                }
            }
            catch (Exception ex)
            {
                _inLinks.Remove(link);
                link.Client.Close();
                Trace("link from " + (link.Name ?? "unknown") + " dropped: " + ex.Message);
            }
        }

        private static void Write(Link link, byte[] packet, int length)
        {
            byte[] frame = new byte[2 + length];
            frame[0] = (byte)length;
            frame[1] = (byte)(length >> 8);
            Array.Copy(packet, 0, frame, 2, length);
            link.Client.Client.Send(frame);
        }

        private void Drop(Link link, string why)
        {
            link.Client.Close();
            link.Client = null;
            link.Connecting = null;
            link.NextTry = DateTime.Now + RetryInterval;
            if (why != null)
                Trace(why);
        }

        private int Fail(int code, string why)
        {
            _error = why;
            Trace(why);
            return code;
        }

        private void Trace(string what)
        {
            if (_traceFile == null)
                return;
            try
            {
                File.AppendAllText(_traceFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + what + Environment.NewLine);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// One TCP link: to a party (Name set at once) or from one (Name read from its first packet).
        /// </summary>
        private class Link
        {
            public string Name;
            public TcpClient Client;
            public IAsyncResult Connecting;
            public DateTime NextTry;
            public readonly List<byte> Buffer = new List<byte>();

            public Link(string name)
            {
                Name = name;
            }

            public bool IsUp => Client != null && Connecting == null;

            /// <summary>
            /// A link that is readable with nothing to read was closed by the other side.
            /// </summary>
            public bool IsClosed()
            {
                return IsUp && Client.Client.Poll(0, SelectMode.SelectRead) && Client.Client.Available == 0;
            }
        }
    }
}
