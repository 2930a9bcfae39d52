using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Xml.Linq;
using IPCLib;
using StackExchange.Redis;
using WebSocketSharp;
using Xunit;

namespace OmniaWCMService.Tests
{
    /// <summary>
    /// xUnit builds one ServiceFixture for all classes marked [Collection("service")], runs those
    /// classes one after another, and disposes the fixture after the last one.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// The WCM service run as a user runs it, under mono-service in a folder of its own, with its
    /// own registry folder and ports, beside redis-server, the SQL Server stand-in and an SGM peer.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const int WsPort = 18082;
        public const int WebPort = 18080;
        public const int RedisPort = 19092;
        public const int SqlPort = 14331;
        public const string OutgoingTopic = "scatsadapter.test.command";
        public const string EmergencyTopic = "braroro.elvovia.tc.omnia.emergencymanager.external.publish.emergency";
        public const string MeasurementsTopic = "braroro.elvovia.tc.omnia.scatsadapter.external.publish.measurements.feedback";

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "wcm-tests-" + Guid.NewGuid());
        public readonly SgmPeer Sgm;
        public readonly ConnectionMultiplexer Broker;
        private readonly Process _redis;
        private readonly TcpListener _sql;
        private Process _service;
        private long _logStart;

        public ServiceFixture()
        {
            Directory.CreateDirectory(Folder);
            // Every file beside the test assembly is copied, and these must include
            // OmniaWCMService.exe and the two scripts read below.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            // Each line gives an SPX name, an address and a port. SgmPeer is pointed at this file
            // below.
            File.WriteAllText(Path.Combine(Folder, "spxtcp.dat"), "WCM 127.0.0.1 17701\nSGM 127.0.0.1 17702\n");

            // Settings are written before the first Start, as WriteSetting requires a stopped
            // service. The password is stored in the form Security.Crypt gives.
            WriteSetting(WindowsRegistrySections.WcmService, "WS_TCP_PORT", WsPort.ToString());
            WriteSetting(WindowsRegistrySections.WcmService, "WEB_PORT", WebPort.ToString());
            WriteSetting(WindowsRegistrySections.WcmService, "EVENTS", "1");
            WriteSetting(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerServer, "127.0.0.1:" + RedisPort);
            WriteSetting("Global Settings", "DATABASE_SERVER", "127.0.0.1," + SqlPort);
            WriteSetting("Global Settings", "DATABASE_NAME", "Omnia");
            WriteSetting("Global Settings", "DATABASE_USERNAME", "wcm");
            WriteSetting("Global Settings", "DATABASE_PASSWORD", Security.Crypt("s3cret"));

            // --save "" and --appendonly no turn off Redis persistence, so the broker starts empty
            // and writes nothing to disk.
            _redis = Process.Start(new ProcessStartInfo("redis-server", "--port " + RedisPort + " --save \"\" --appendonly no") { UseShellExecute = false, RedirectStandardOutput = true });
            var sql = new SqlServer.TdsServer("wcm", "s3cret");
            sql.RunScript(File.ReadAllText(Path.Combine(Folder, "schema.sql")));
            sql.RunScript(File.ReadAllText(Path.Combine(Folder, "example-data.sql")));
            _sql = new TcpListener(IPAddress.Loopback, SqlPort);
            _sql.Start();
            new Thread(() => sql.Serve(_sql)) { IsBackground = true }.Start();
            Sgm = new SgmPeer(Path.Combine(Folder, "spxtcp.dat"));
            // redis-server may not be listening yet. Connect throws until it is, and Until retries
            // for up to 10 seconds.
            Broker = Until(() => ConnectionMultiplexer.Connect("127.0.0.1:" + RedisPort), 10000);

            Start();
        }

        public string RegistryFolder => Path.Combine(Folder, "registry");

        public string LogFile => Path.Combine(Folder, "OmniaWCMService.log");

        /// <summary>
        /// Starts the service under mono-service and waits until its links are up.
        /// </summary>
        public void Start()
        {
            string lockFile = Path.Combine(Folder, "wcm.lock");
            File.Delete(lockFile);
            // The log's current length marks where this run begins, so Log and WaitForLog see only
            // lines from this Start. It is 0 when no log exists yet.
            _logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            var info = new ProcessStartInfo("mono-service", "--no-daemon -l:" + lockFile + " OmniaWCMService.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // MONO_REGISTRY_PATH makes Mono's registry emulation use this folder, where
            // WriteSetting puts the values.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryFolder;
            _service = Process.Start(info);
            // Both redirected streams are read and discarded, so the child does not block on a
            // full pipe.
            _service.OutputDataReceived += (sender, e) => { };
            _service.ErrorDataReceived += (sender, e) => { };
            _service.BeginOutputReadLine();
            _service.BeginErrorReadLine();
            // Start returns only once the broker link, the listener on WsPort and the SGM link are
            // up. Each wait fails the test on its own timeout.
            WaitForLog("broker connected");
            WaitForLog("Start listening to port: " + WsPort);
            Until(() => Sgm.LinkUp ? "up" : null, 20000);
        }

        /// <summary>
        /// Stops the service with SIGTERM, as a user stops it.
        /// </summary>
        public void Stop()
        {
            // SIGTERM makes mono-service stop the service. The test fails if the process has not
            // exited within 20 seconds.
            Process.Start("kill", "-TERM " + _service.Id).WaitForExit();
            Assert.True(_service.WaitForExit(20000), "mono-service did not exit");
        }

        /// <summary>
        /// What the service logged since its last start.
        /// </summary>
        public string Log()
        {
            // FileShare.ReadWrite lets the log be read while the service still holds it open for
            // writing.
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(_logStart, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        public void WaitForLog(string text)
        {
            Until(() => File.Exists(LogFile) && Log().Contains(text) ? text : null, 30000);
        }

        private string ValuesFile(string section)
        {
            // Mono keeps each key as a folder with a values.xml. For example, "Global Settings"
            // maps to LocalMachine/software/omnia server/global settings/values.xml, and a
            // backslash in a section becomes a folder level.
            return Path.Combine(RegistryFolder, "LocalMachine", "software", "omnia server", section.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        }

        /// <summary>
        /// Writes a string value to the service's registry as Mono keeps it, while the service is stopped.
        /// </summary>
        public void WriteSetting(string section, string name, string value)
        {
            string file = ValuesFile(section);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            // Earlier values of the same name are removed, so the file holds at most one per name
            // and the newest wins.
            values.Elements("value").Where(v => (string)v.Attribute("name") == name).Remove();
            values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", "string"), value));
            values.Save(file);
        }

        public string ReadSetting(string section, string name)
        {
            string file = ValuesFile(section);
            // Gives null when the section file or the name is missing.
            return File.Exists(file) ? XElement.Load(file).Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault() : null;
        }

        /// <summary>
        /// Calls what until it returns a value, failing the test after timeout milliseconds.
        /// </summary>
        public static T Until<T>(Func<T> what, int timeout) where T : class
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                // An exception counts as "not yet" while time remains. After the timeout the
                // filter is false, so the exception fails the test unchanged.
                try
                {
                    T result = what();
                    if (result != null)
                        return result;
                }
                catch (Exception) when (watch.ElapsedMilliseconds < timeout)
                {
                }
                // Reached after a null or a swallowed exception. Fails with "timed out" once the
                // time is spent, and otherwise polls again after 100 ms.
                Assert.True(watch.ElapsedMilliseconds < timeout, "timed out");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // A test may already have stopped the service, so only a running one is sent SIGTERM.
            if (!_service.HasExited)
                Stop();
            Sgm.Dispose();
            Broker.Dispose();
            _sql.Stop();
            _redis.Kill();
        }
    }

    /// <summary>
    /// A peer logged on as SGM: keeps what it receives and answers each packet with the same packet.
    /// </summary>
    public sealed class SgmPeer : IDisposable
    {
        public readonly BlockingCollection<byte[]> Received = new BlockingCollection<byte[]>();
        private readonly ConcurrentQueue<byte[]> _toSend = new ConcurrentQueue<byte[]>();
        private readonly Thread _thread;
        private volatile bool _running = true;

        public SgmPeer(string addressFile)
        {
            var ipc = new CIPC(2048) { strInitFile = addressFile };
            Assert.Equal(0, ipc.Init_SPX("SGM"));
            // Every ipc call after Init_SPX runs on this one thread. Send only queues packets for
            // it.
            _thread = new Thread(() =>
            {
                while (_running)
                {
                    // Each pass services the SPX link, refreshes LinkUp, echoes every waiting
                    // packet from WCM, then sends what Send queued.
                    ipc.Gestore_SPX();
                    LinkUp = ipc.Info_SPX("WCM") == 1;
                    byte[] packet;
                    while (ipc.ReceiveData(out packet, "WCM") > 0)
                    {
                        Received.Add(packet);
                        ipc.SendData(packet, packet.Length, "WCM");
                    }
                    while (_toSend.TryDequeue(out packet))
                        ipc.SendData(packet, packet.Length, "WCM");
                    Thread.Sleep(10);
                }
                // The link is closed on this thread once Dispose clears _running, and Dispose
                // waits for that through Join.
                ipc.Close_SPX();
            });
            _thread.Start();
        }

        public bool LinkUp { get; private set; }

        public void Send(byte[] packet)
        {
            _toSend.Enqueue(packet);
        }

        public void Dispose()
        {
            _running = false;
            _thread.Join();
        }
    }

    /// <summary>
    /// A browser client of the service.
    /// </summary>
    public sealed class WsClient : IDisposable
    {
        private readonly WebSocket _socket;
        private readonly BlockingCollection<string> _received = new BlockingCollection<string>();

        public WsClient(string url)
        {
            _socket = new WebSocket(url);
            if (url.StartsWith("wss"))
            {
                // For wss the client accepts whatever certificate the server presents and offers
                // TLS 1.2, the one protocol the server enables.
                _socket.SslConfiguration.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                _socket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            }
            _socket.OnMessage += (sender, e) => _received.Add(e.Data);
            // Connect is synchronous, so the constructor fails the test unless the handshake left
            // the socket Open.
            _socket.Connect();
            Assert.Equal(WebSocketState.Open, _socket.ReadyState);
        }

        public WsClient()
            : this("ws://127.0.0.1:" + ServiceFixture.WsPort + "/")
        {
        }

        public void Send(string text)
        {
            _socket.Send(text);
        }

        /// <summary>
        /// The next message received, or null after timeout milliseconds.
        /// </summary>
        public string Next(int timeout = 10000)
        {
            string message;
            // Takes the oldest message, waiting up to timeout ms. Null means none came in time.
            return _received.TryTake(out message, timeout) ? message : null;
        }

        public void Dispose()
        {
            _socket.Close();
        }
    }
}
