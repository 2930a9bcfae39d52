using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Braroro.Elvovia.TC.Libs.DataModels.Protobuf;
using Braroro.Elvovia.TC.Libs.DataModels.Protobuf.UserInterface;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using Xunit;

namespace OmniaWCMService.Tests
{
    /// <summary>
    /// The jobs of the WCM service, each through the running service.
    /// </summary>
    [Collection("service")]
    public class ServiceTests
    {
        /// <summary>
        /// Asset and system ids the service is expected to put on commands for controller 101 and
        /// its subsystem.
        /// </summary>
        private const string Controller101 = "c0a80165-0000-4000-8000-000000000101";
        private const string Subsystem1 = "5a0d1c52-8f43-4e0a-9a35-1f7a52d1a001";

        private readonly ServiceFixture _service;

        public ServiceTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void StartWritesDefaultsAndStartsTheFourTasksAndStopStopsThem()
        {
            string[] tasks = { "Web Server", "WebSocket Communications", "Omnia Server Connections", "Kafka Message Broker Interface" };
            foreach (string task in tasks)
                Assert.Contains(task + " - started...", _service.Log());

            // Stopping is needed to check the stopped log lines. The settings are read afterwards,
            // once startup has finished writing its defaults.
            _service.Stop();

            string log = _service.Log();
            foreach (string task in tasks)
            {
                Assert.Contains(task + " - stopped...", log);
                Assert.Equal("1", _service.ReadSetting(@"Tasks\" + task, "Enabled"));
            }
            Assert.Equal("0", _service.ReadSetting(WindowsRegistrySections.WcmService, "USE_SSL"));
            Assert.Equal("certificate.pfx", _service.ReadSetting(WindowsRegistrySections.WcmService, "SSL_CERTIFICATE_NAME"));
            Assert.Equal("Kafka", _service.ReadSetting(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerType));
            Assert.Equal(ServiceFixture.OutgoingTopic, _service.ReadSetting(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerOutgoingTopics));
            // Restarts the shared service so later tests in the collection find it running.
            _service.Start();
        }

        [Fact]
        public void HexRequestReachesSgmAndItsAnswerOnlyThatClient()
        {
            // Drains packets left by other tests, so the TryTake below sees only this test's
            // request.
            while (_service.Sgm.Received.TryTake(out byte[] _))
            {
            }
            using (var client = new WsClient())
            using (var other = new WsClient())
            {
                // "{}" is not hex, so the service logs a parse failure (checked below) and
                // forwards nothing. Only the second message should reach the SGM.
                client.Send("{}");
                client.Send("0102030405060708");

                byte[] packet;
                Assert.True(_service.Sgm.Received.TryTake(out packet, 10000));
                // The forwarded packet has an 18-byte header before the request body, so skipping
                // 18 bytes must give back the sent hex.
                Assert.Equal("0102030405060708", StringUtils.ByteArrayToHexString(packet.Skip(18).ToArray()));
                JObject answer = JObject.Parse(client.Next());
                Assert.Equal(1, (int)answer["MessageId"]);
                Assert.Equal("0102030405060708", (string)answer["Body"]);
                // The key taken from the echoed header starts with the client's ip, and its second
                // dash-separated part is the port that the connection log line reports.
                string key = OmniaMsgHeader.GetMessageKey(StringUtils.HexStringToByteArray((string)answer["Header"]));
                Assert.StartsWith("127.0.0.1-", key);
                Assert.Contains("New WebSocket client, ip: 127.0.0.1 port: " + key.Split('-')[1], _service.Log());
                // The reply goes only to the requesting client, so the other client must get
                // nothing within 1500 ms.
                Assert.Null(other.Next(1500));
                Assert.Contains("Unable to parse new message, ex: '{' is not a hex digit", _service.Log());
            }
        }

        [Fact]
        public void SgmEventReachesEveryClient()
        {
            using (var first = new WsClient())
            using (var second = new WsClient())
            {
                byte[] title = Encoding.ASCII.GetBytes("Fire"), description = Encoding.ASCII.GetBytes("Smoke");
                // Event packet layout: byte 0 is the message id, bytes 18 on hold the event id 42,
                // byte 22 is the title length, byte 23 is the description length, and the texts
                // start at 24. With "Fire" and "Smoke" that makes 24 + 4 + 5 = 33 bytes.
                byte[] packet = new byte[24 + title.Length + description.Length];
                packet[0] = (byte)CommPacketOffsets.LOG_MSG_ID;
                OmniaMsgHeader.IntToByteArray(packet, 18, 42);
                packet[22] = (byte)title.Length;
                packet[23] = (byte)description.Length;
                title.CopyTo(packet, 24);
                description.CopyTo(packet, 24 + title.Length);

                _service.Sgm.Send(packet);

                // Both clients must receive the same decoded event, unlike hex replies, which go
                // to one client only.
                foreach (WsClient client in new[] { first, second })
                {
                    JObject e = JObject.Parse(client.Next());
                    Assert.Equal(42, (int)e["id"]);
                    Assert.Equal("Fire", (string)e["title"]);
                    Assert.Equal("Smoke", (string)e["description"]);
                }
            }
        }

        [Fact]
        public void SignalGroupRequestSendsCyclesAndDataReachesTheRegisteredClient()
        {
            // Outgoing subscribes when constructed, so it must exist before the client sends.
            // Commands published earlier would be missed.
            using (var commands = new Outgoing(_service.Broker))
            using (var client = new WsClient())
            {
                client.Send("000165000000");     // byte 19 = 1, controller 101

                Command execute = commands.Next().Items.Single();
                Assert.Equal(CommandType.ExecuteCycle, execute.Type);
                Assert.Equal(Controller101, execute.AssociatedAsset);
                Assert.Equal(Subsystem1, execute.AssociatedSystem);

                var status = new Measurement { Type = MeasurementType.SignalGroupStatus, MeasurementTime = DateTime.UtcNow.ToTimestamp() };
                status.Samples.Add(new Sample
                {
                    Origin = new SampleOrigin { Owner = "101" },
                    Type = new SampleTypeInfo { Type = SampleType.Count },
                    Value = Any.Pack(new AnyInteger { Value = 7 })
                });
                var collection = new MeasurementCollection();
                collection.Items.Add(status);
                Publish(ServiceFixture.MeasurementsTopic, collection);

                // The client can receive other messages first, so the loop skips ahead to the
                // signal group message.
                JObject data = ServiceFixture.Until(() => JObject.Parse(client.Next()), 10000);
                while ((int)data["MessageId"] != (int)CommPacketOffsets.SIGNAL_GROUP_ID)
                    data = JObject.Parse(client.Next());
                // The body must begin with the request's controller bytes, then 01, 01 and the
                // sample value 7 as 07.
                Assert.StartsWith("65000000" + "01" + "01" + "07", (string)data["Body"]);

                // The same controller with byte 19 = 0 must end the cycle with FinalizeCycle.
                client.Send("000065000000");
                Assert.Equal(CommandType.FinalizeCycle, commands.Next().Items.Single().Type);

                client.Send("000168000000");     // controller 104, in no subsystem
                Command noSubsystem = commands.Next().Items.Single();
                Assert.Equal("c0a80165-0000-4000-8000-000000000104", noSubsystem.AssociatedAsset);
                // A controller outside every subsystem still gets a command, with an empty
                // AssociatedSystem.
                Assert.Equal("", noSubsystem.AssociatedSystem);
            }
        }

        [Fact]
        public void EmergencyReachesOnlyTheClientsOfItsUser()
        {
            using (var user5 = new WsClient())
            using (var user6 = new WsClient())
            {
                user5.Send("MAPDATA=5");
                user6.Send("MAPDATA=6");
                // Waits for the logged user registrations before publishing. An emergency
                // published earlier could find no client for the user.
                _service.WaitForLog("TIUD=5");
                _service.WaitForLog("TIUD=6");

                Publish(ServiceFixture.EmergencyTopic, new EmergencyNotificationUI { UserId = 5, Notification = "Fire in tunnel" });

                Assert.Equal("Fire in tunnel", user5.Next());
                Assert.Null(user6.Next(1500));
            }
        }

        [Fact]
        public void WorkOrderSendsCreateWorkorderWithItsParameters()
        {
            using (var commands = new Outgoing(_service.Broker))
            using (var client = new WsClient())
            {
                client.Send("WORKORDER={\"AssetUid\":\"asset-1\",\"AssetNumber\":\"N1\",\"WorkType\":\"repair\",\"Priority\":2,\"Description\":\"lamp out\",\"ProblemCode\":\"P1\",\"FailureCode\":\"F1\",\"AlarmInstanceId\":77,\"SiteId\":\"S9\"}");

                Command order = commands.Next().Items.Single();
                Assert.Equal(CommandType.CreateWorkorder, order.Type);
                Assert.Equal("asset-1", order.AssociatedAsset);
                var parameters = order.Parameters.ToDictionary(p => p.Key, p => p.Value);
                // Keys are compared in order, so the service must add them in this sequence.
                // AssetUid is not a parameter and goes to AssociatedAsset instead.
                Assert.Equal(new[] { "SiteId", "AlarmIstanceId", "AssetNumber", "WorkType", "Priority", "Description", "ProblemCode", "FailureCode" }, parameters.Keys);
                Assert.Equal("S9", parameters["SiteId"].Unpack<AnyString>().Value);
                Assert.Equal(77, parameters["AlarmIstanceId"].Unpack<AnyInteger>().Value);
                Assert.Equal("lamp out", parameters["Description"].Unpack<AnyString>().Value);
            }
        }

        [Fact]
        public void StatusPageListsTheTasks()
        {
            Func<string> page = () => new WebClient().DownloadString("http://127.0.0.1:" + ServiceFixture.WebPort + "/");
            string before = page();
            foreach (string task in new[] { "Web Server", "WebSocket Communications", "Omnia Server Connections", "Kafka Message Broker Interface" })
                Assert.Contains("<td>" + task + "</td><td>Started</td>", before);
            // The page also has an SGM receive row with a numeric count.
            Assert.Matches(@"<td>SGM \d+ recv</td>", before);

            const string sockets = "<td>WebSocket Communications</td><td>Started</td><td>";
            // Clients closed by other tests can still be counted for a while, so the page is
            // polled until it shows 0 clients before one is opened. Note the singular "1 client".
            ServiceFixture.Until(() => page().Contains(sockets + "0 clients</td>") ? "none" : null, 10000);
            using (new WsClient())
                ServiceFixture.Until(() => page().Contains(sockets + "1 client</td>") ? "one" : null, 10000);
        }

        [Fact]
        public void WssServesClientsWhenUseSslIsSet()
        {
            string pem = Path.Combine(_service.Folder, "certificate.pem");
            // Makes a self-signed certificate and key in one PEM file, then packs them into the
            // certificate.pfx named by the default SSL_CERTIFICATE_NAME, with the password pfxpass
            // and explicitly chosen legacy algorithms.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 2 -keyout " + pem + " -out " + pem);
            Run("openssl", "pkcs12 -export -in " + pem + " -out " + Path.Combine(_service.Folder, "certificate.pfx") + " -passout pass:pfxpass -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            // Settings are changed only while stopped. The restarted service must log "SSL
            // enabled" to show it read them.
            _service.Stop();
            _service.WriteSetting(WindowsRegistrySections.WcmService, "USE_SSL", "1");
            // The password is stored in the form produced by Security.Crypt, not as plain text.
            _service.WriteSetting(WindowsRegistrySections.WcmService, "SSL_CERTIFICATE_PWD", Security.Crypt("pfxpass"));
            _service.Start();
            try
            {
                Assert.Contains("SSL enabled", _service.Log());
                using (var client = new WsClient("wss://127.0.0.1:" + ServiceFixture.WsPort + "/"))
                {
                    client.Send("MAPDATA=9");
                    _service.WaitForLog("TIUD=9");
                }
            }
            finally
            {
                // Restores plain ws and restarts even after a failure, so the other tests can
                // still connect without TLS.
                _service.Stop();
                _service.WriteSetting(WindowsRegistrySections.WcmService, "USE_SSL", "0");
                _service.Start();
            }
        }

        /// <summary>
        /// Wraps the body in an AnyObject carrying its assembly-qualified type name and serialized
        /// bytes, inside a version 1 Message. It then publishes the bytes on the topic as a literal
        /// Redis channel, the same envelope Outgoing.Next unwraps.
        /// </summary>
        private void Publish(string topic, IMessage body)
        {
            var message = new Message
            {
                Head = new MessageHeader { Version = 1 },
                Body = Any.Pack(new AnyObject { Type = body.GetType().AssemblyQualifiedName, Value = body.ToByteString() })
            };
            _service.Broker.GetSubscriber().Publish(new RedisChannel(topic, RedisChannel.PatternMode.Literal), message.ToByteArray());
        }

        private static void Run(string file, string arguments)
        {
            // Standard error is read to the end before WaitForExit, so a full pipe cannot block
            // the child. A nonzero exit code fails the test.
            Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true });
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        /// <summary>
        /// The command collections that the service sends to its outgoing topic.
        /// </summary>
        private sealed class Outgoing : IDisposable
        {
            private readonly ISubscriber _subscriber;
            private readonly RedisChannel _channel = new RedisChannel(ServiceFixture.OutgoingTopic, RedisChannel.PatternMode.Literal);
            private readonly BlockingCollection<byte[]> _received = new BlockingCollection<byte[]>();

            public Outgoing(ConnectionMultiplexer broker)
            {
                _subscriber = broker.GetSubscriber();
                // Every message on the outgoing topic is queued from the subscription callback
                // until Next takes it.
                _subscriber.Subscribe(_channel, (channel, value) => _received.Add(value));
            }

            public CommandCollection Next()
            {
                byte[] bytes;
                // Fails with "no command sent" if nothing arrives within 10000 ms.
                Assert.True(_received.TryTake(out bytes, 10000), "no command sent");
                // Unwraps Message, then AnyObject, then CommandCollection, reversing the envelope
                // Publish builds.
                AnyObject body = Message.Parser.ParseFrom(bytes).Body.Unpack<AnyObject>();
                return CommandCollection.Parser.ParseFrom(body.Value);
            }

            public void Dispose()
            {
                // Unsubscribes so later Outgoing instances are the only consumers of the topic.
                _subscriber.Unsubscribe(_channel);
            }
        }
    }
}
