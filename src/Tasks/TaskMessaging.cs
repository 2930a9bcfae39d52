/*
 * Connects the service to a message broker in both directions. Work drains the task inbox, turns
 * bClass 4 and 5 messages into Command entries, and publishes them as one protobuf Message to
 * every outgoing topic. In the other direction, the broker's MessageReceived event runs
 * ConsumerTask. ConsumerTask unwraps the AnyObject envelope and passes signal-group measurements
 * and emergency notices to the web socket task's inbox. OnStart loads the registry settings, fills
 * the controller map from the database, and builds, connects and subscribes the broker client.
 * OnStop cancels the token and detaches the event handlers.
 */
using OmniaWCMService.Models;
using System;
using System.Data;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Messaging.Kafka;
using Braroro.Elvovia.TC.Libs.Messaging.RabbitMq;
using Braroro.Elvovia.TC.Libs.Messaging.Mqtt;
using Braroro.Elvovia.TC.Libs.Messaging.Models;
using Braroro.Elvovia.TC.Libs.Messaging.Abstractions;
using Braroro.Elvovia.TC.Libs.DataModels.Protobuf;
using Braroro.Elvovia.TC.Libs.DataModels.Protobuf.UserInterface;
using Google.Protobuf.WellKnownTypes;
using Google.Protobuf;
using CommandType = Braroro.Elvovia.TC.Libs.DataModels.Protobuf.CommandType;
using Enum = System.Enum;
using Type = System.Type;

namespace OmniaWCMService.Tasks
{
    public class TaskMessaging : OmniaWCMServiceCoreTask
    {
        /// <summary>
        /// Both counters wrap to zero after uint.MaxValue. The sent count rises once per published
        /// batch, however many outgoing topics receive it.
        /// </summary>
        public override string ConnectionsInfo => $"{_receivedMsgCounter} recv / {_sentMsgCounter} sent";
        /// <summary>
        /// Uses the broker type fixed in the constructor, so the name never changes while the task
        /// exists.
        /// </summary>
        public override string TaskName => $"{_cfgMessageBrokerType} Message Broker Interface";

        /// <summary>
        /// Taken once at the start of each Work call and used only for the configuration reload
        /// check.
        /// </summary>
        private DateTime _dtNow;       
        /// <summary>
        /// OnStart sets this 30 seconds ahead, and Work reloads only when this value plus 30
        /// seconds is earlier than now. With a start at t=0, the field is t=30, so the first reload
        /// in Work comes after t=60 and later reloads come every 30 seconds.
        /// </summary>
        private DateTime _lastReadConfiguration;
        
        private string _cfgServer;
        private string _cfgGroupId;
        private string _cfgUser;
        private string _cfgPassword;
        private string _cfgClientId;

        /// <summary>
        /// Reloads only add new topic names and never remove any. Init passes the incoming set to
        /// Subscribe once, so incoming topics added later are stored but not subscribed. Work reads
        /// the outgoing set on every send.
        /// </summary>
        private readonly ISet<String> _cfgTopicsIncoming;
        private readonly ISet<String> _cfgTopicsOutgoing;
        /// <summary>
        /// Parsed once in the constructor, so a change to the broker type in the registry takes
        /// effect only in a new task instance.
        /// </summary>
        private readonly MessageBrokerType _cfgMessageBrokerType;

        private bool _cfgUseAuthentication;

        private uint _receivedMsgCounter = 0;
        private uint _sentMsgCounter = 0;

        /// <summary>
        /// Stays null until Init runs; OnStop checks for null before detaching.
        /// </summary>
        IMessageClientWithTopic _messageBroker;
        /// <summary>
        /// Cancelled in OnStop; ConsumerTask checks its token and skips messages that arrive
        /// afterwards.
        /// </summary>
        CancellationTokenSource _cts;

        /// <summary>
        /// Maps ControllerID to that controller's GUIDs. ReadFromDataBaseTrafficLightControllers
        /// replaces the whole reference under _lockDictionary rather than editing it in place.
        /// </summary>
        Dictionary<int, ControllerMapping> _dictionaryTrafficLightControllers;
        /// <summary>
        /// A per-call copy, so the inbox loop in Work reads a stable map without holding the lock.
        /// </summary>
        Dictionary<int, ControllerMapping> _dictionaryTmp;
        private readonly object _lockDictionary = new object();

        /// <summary>
        /// Holds the inbox message currently being handled by the loop in Work.
        /// </summary>
        OmniaMsgHeader _head = null;

        public TaskMessaging(OmniaWCMService ows) : base(ows, 0, 0, 0)
        {
            _cts = new CancellationTokenSource();
            _cfgTopicsIncoming = new HashSet<string>();
            _cfgTopicsOutgoing = new HashSet<string>();
            // GetKey returns null when the value is missing, and Enum.Parse then throws. Text that
            // names no MessageBrokerType member also throws. Either way the constructor fails
            // instead of falling back to a default type.
            _cfgMessageBrokerType = (MessageBrokerType)Enum.Parse(typeof(MessageBrokerType), (string)WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerType));

            // Starts empty until Init loads it, and every bClass 4 message is dropped while it is
            // empty.
            _dictionaryTrafficLightControllers = new Dictionary<int, ControllerMapping>();
        }
        public override void Work()
        {
            ClientSgdCommand sgdCommand;
            ClientWorkOrderCommand workOrderCommand;
            CommandCollection newCommands = new CommandCollection();
            _dtNow = DateTime.Now;
            if (_lastReadConfiguration.AddSeconds(30) < _dtNow)
            {
                _lastReadConfiguration = _dtNow;
                LoadConfiguration();
            }
            lock (_lockDictionary)
            {
                // Copying under the lock means a reload that swaps the reference cannot change the
                // map halfway through the loop below.
                _dictionaryTmp = new Dictionary<int, ControllerMapping>(_dictionaryTrafficLightControllers);
            }
            Command command;
            // Reads until ReadInbox returns null. Every message handled in this call goes into the
            // single newCommands batch.
            while ((_head = ReadInbox()) != null)
            {
                // A message with bClass 4 must be a ClientSgdCommand, or the cast below throws.
                if (4 == _head.bClass)
                {
                    sgdCommand = (ClientSgdCommand)_head;
                    // Commands from a sender id that is not in the controller map are dropped
                    // without a log entry.
                    if (_dictionaryTmp.ContainsKey(sgdCommand.idSender))
                    {
                        // Example: idSender 12 mapped to Uid "A" and SystemUid "S", with
                        // IsRequestActive true, gives an ExecuteCycle command for asset A in
                        // system S. Each command gets a fresh GUID UId and a UTC start time.
                        command = new Command()
                        {
                            StartTime = DateTime.UtcNow.ToTimestamp(),
                            Type = sgdCommand.IsRequestActive ? CommandType.ExecuteCycle : CommandType.FinalizeCycle,
                            UId = Guid.NewGuid().ToString(),
                            AssociatedSystem = _dictionaryTmp[sgdCommand.idSender].SystemUid,
                            AssociatedAsset = _dictionaryTmp[sgdCommand.idSender].Uid,
                        };
                        newCommands.Items.Add(command);
                    }

                }
                else
                if (5 == _head.bClass)
                {
                    // No sender lookup happens here. The asset comes from the WorkOrder itself,
                    // and the system is always the fixed "OMNIA".
                    workOrderCommand = (ClientWorkOrderCommand)_head;
                    command = new Command()
                    {
                        StartTime = DateTime.UtcNow.ToTimestamp(),
                        Type = CommandType.CreateWorkorder,
                        UId = Guid.NewGuid().ToString(),
                        AssociatedSystem = "OMNIA",
                        AssociatedAsset = workOrderCommand.Data.AssetUid,
                    };
                    // Each parameter packs one WorkOrder field into Any, as AnyString or
                    // AnyInteger. The key strings and value types below are what the published
                    // command carries, so renaming a key changes the message that is sent.
                    command.Parameters.Add(new Parameter()
                    {
                        Key = "SiteId",
                        Value = Any.Pack(new AnyString() { Value = workOrderCommand.Data.SiteId })
                    });
                    command.Parameters.Add(new Parameter()
                    {
                        Key = "AlarmIstanceId",
                        Value = Any.Pack(new AnyInteger() { Value = workOrderCommand.Data.AlarmInstanceId })
                    });
                    command.Parameters.Add(new Parameter()
                    {
                        Key = "AssetNumber",
                        Value = Any.Pack(new AnyString() { Value = workOrderCommand.Data.AssetNumber })
                    });
                    command.Parameters.Add(new Parameter()
                    {
                        Key = "WorkType",
                        Value = Any.Pack(new AnyString() { Value = workOrderCommand.Data.WorkType })
                    });
                    command.Parameters.Add(new Parameter()
                    {
                        Key = "Priority",
                        Value = Any.Pack(new AnyInteger() { Value = workOrderCommand.Data.Priority })
                    });
                    command.Parameters.Add(new Parameter()
                    {
                        Key = "Description",
                        Value = Any.Pack(new AnyString() { Value = workOrderCommand.Data.Description })
                    });
                    command.Parameters.Add(new Parameter()
                    {
                        Key = "ProblemCode",
                        Value = Any.Pack(new AnyString() { Value = workOrderCommand.Data.ProblemCode })
                    });
                    command.Parameters.Add(new Parameter()
                    {
                        Key = "FailureCode",
                        Value = Any.Pack(new AnyString() { Value = workOrderCommand.Data.FailureCode })
                    });
                    newCommands.Items.Add(command);
                }
            }
            // An empty batch publishes nothing and leaves the sent counter unchanged.
            if (newCommands.Items.Any())
            {
                try
                {
                    // The header is version 1.0, and the body is the whole batch wrapped by
                    // ToAnyObject. The same bytes are built once and sent to every topic.
                    Message m = new Message();
                    m.Head = new MessageHeader() { SubVersion = 0, Version = 1 };
                    m.Body = ToAnyObject(newCommands);
                    // If Send throws for one topic, the remaining topics and the counter increment
                    // are skipped. The batch is a local, so its commands are not kept for a later
                    // call.
                    foreach (String topic in _cfgTopicsOutgoing)
                    {
                        _messageBroker.Send(topic, m.ToByteArray());
                    }
                    IncrementSentMsgCounter();
                }
                catch (Exception ex)
                {
                    Logger.Instance.Warning("error sending commands into message broker", ex);
                }
            }
        }
        /// <summary>
        /// Wraps a protobuf message twice: its bytes and assembly-qualified type name go into an
        /// AnyObject, which is then packed into Any. ConsumerTask reverses this with Type.GetType,
        /// so the type name must resolve in the receiving process.
        /// </summary>
        private Any ToAnyObject(IMessage value)
        {
            return Any.Pack(new AnyObject()
            {
                Type = value.GetType().AssemblyQualifiedName,
                Value = ByteString.CopyFrom(value.ToByteArray())
            });
        }

        protected override void OnStart()
        {
            base.OnStart();

            // Together with the 30-second test in Work, this delays the first periodic reload to
            // about 60 seconds after start.
            _lastReadConfiguration = DateTime.Now.AddSeconds(30);
            // Must run before Init, which builds the broker configuration from the fields this
            // fills.
            LoadConfiguration();
            Init();
        }

        protected override void OnStop()
        {
            base.OnStop();

            // Cancelling first makes ConsumerTask skip any message that arrives while the handlers
            // are still attached.
            _cts.Cancel();
            if (_messageBroker != null)
            {
                _messageBroker.Unsubscribe();
                _messageBroker.Connected -= _messageBroker_Connected;
                _messageBroker.Disconnected -= MessageBroker_Disconnected;
                _messageBroker.MessageReceived -= MessageBroker_MessageReceivedWithTopic;
            }
        }

        private void Init()
        {
            // Init is called only from OnStart, so controller changes in the database are picked
            // up only when the task starts again.
            ReadFromDataBaseTrafficLightControllers();

            // The client id serves as both consumer and producer id. _cfgGroupId is read from the
            // registry but not passed here.
            MessageBrokerConfiguration config = new MessageBrokerConfiguration()
            {
                BrokerType = _cfgMessageBrokerType,
                Server = _cfgServer,
                ConsumerID = _cfgClientId,
                CredentialUserName = _cfgUser,
                CredentialPassword = _cfgPassword,
                ProducerID = _cfgClientId,
                UseAuthentication = _cfgUseAuthentication
            };

            // Any other broker type throws InvalidOperationException out of OnStart.
            switch (_cfgMessageBrokerType)
            {
                case MessageBrokerType.Kafka:
                    _messageBroker = new KafkaClient(config);
                    break;
                case MessageBrokerType.Mqtt:
                    _messageBroker = new MqttClient(config);
                    break;
                case MessageBrokerType.RabbitMq:
                    _messageBroker = new RabbitMqClient(config);
                    break;
                default:
                    throw new InvalidOperationException("Unsupported Broker Type.");
            }

            // Handlers are attached before Connect and Subscribe so that events raised during
            // those calls reach them.
            _messageBroker.Connected += _messageBroker_Connected;
            _messageBroker.Disconnected += MessageBroker_Disconnected;
            _messageBroker.MessageReceived += MessageBroker_MessageReceivedWithTopic;

            _messageBroker.Connect();
            _messageBroker.Subscribe(_cfgTopicsIncoming);

        }
        private void ReadFromDataBaseTrafficLightControllers()
        {
            try
            {
                DatabaseLink db = new DatabaseLink();
                DataTable dt = db.ExecuteQuery(@"
                        SELECT 
                            C.ControllerID, 
                            C.GUID, 
                            S.GUID AS SGUID 
                        FROM Controllers C 
                        Left Join Subsystems S ON s.SubSystemID = C.SubSystemID 
                        Where C.Visible = 1 
                        AND   C.Deleted = 0");
                // An empty result or a query error keeps the previous map. A controller with no
                // subsystem (a NULL SGUID from the left join) gets an empty SystemUid.
                if (dt != null && dt.Rows.Count > 0)
                {
                    lock (_lockDictionary)
                    {
                        // Example: a row with ControllerID 7, GUID g1 and SGUID g2 becomes 7
                        // mapped to Uid g1 and SystemUid g2, both as strings. A duplicate
                        // ControllerID makes ToDictionary throw, and the catch below logs it while
                        // keeping the previous map.
                        _dictionaryTrafficLightControllers = dt.AsEnumerable()
                                                                .Select(x => new { id = x.Field<Int32>("ControllerID"), mapping = new ControllerMapping() { Uid = x.Field<Guid>("GUID").ToString(), SystemUid = x.Field<Guid?>("SGUID").ToString() } })
                                                                .ToDictionary(x => x.id, x => x.mapping);
                        Info($"Added into Dictionary {_dictionaryTrafficLightControllers.Count()} TrafficLightControllers");
                    }
                }
            }
            catch (Exception ex)
            {
                Error("unable to read the traffic light controllers from the database", ex);
            }
        }
        private void _messageBroker_Connected(object sender, MessageBrokerConnectionArgs e)
        {
            Debug("broker connected");
        }
        private void MessageBroker_MessageReceivedWithTopic(object sender, MessageArgsWithTopic e)
        {
            // Passes the task's token so messages delivered after OnStop are skipped.
            ConsumerTask(_cts.Token, e.Message, e.TopicName);
        }
        private void MessageBroker_Disconnected(object sender, MessageBrokerConnectionArgs e)
        {
            Debug($"Broker disconnected. Reason: {e.Reason}");
        }
        private void MessageBroker_Connected(object sender, MessageBrokerConnectionArgs e)
        {
            Debug("Broker connection setup is ok");
            Debug($"Client wants to subcribe to: {string.Join(", ", _cfgTopicsIncoming)}");
        }
        /// <summary>
        /// Each setting is read inside its own try. A missing value makes GetKey return null, the
        /// ToString call throws, a warning is logged, and the field keeps its earlier value. Empty
        /// strings are ignored. A Debug line is written only when a value differs from the one
        /// already held.
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {
                string tmp;
                // Reading _cfgUseAuthentication
                try
                {
                    // Boolean.Parse accepts "true" or "false" in any case. Any other text throws,
                    // which logs a warning and leaves the flag unchanged.
                    bool b = Boolean.Parse(WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerUseAuthentication).ToString());
                    if (_cfgUseAuthentication != b)
                    {
                        Debug("+ CONFIG {0} VALUE {1} +", null, WindowsRegistryKeys.MessageBrokerUseAuthentication, b);
                    }
                    _cfgUseAuthentication = b;
                }
                catch
                {
                    Warning("unable to read MessageBrokerUseAuthentication setting");
                }

                // Reading _cfgServer
                try
                {
                    tmp = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerServer).ToString();
                    if (!String.IsNullOrEmpty(tmp))
                    {
                        if (_cfgServer != tmp)
                        {
                            Debug("+ CONFIG {0} VALUE {1} +", null, WindowsRegistryKeys.MessageBrokerServer, tmp);
                        }
                        _cfgServer = tmp;
                    }
                }
                catch
                {
                    Warning("unable to read MessageBrokerServer setting");
                }

                // Reading _cfgClientId
                try
                {
                    tmp = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerClientId).ToString();
                    if (!String.IsNullOrEmpty(tmp))
                    {
                        if (_cfgClientId != tmp)
                        {
                            Debug("+ CONFIG {0} VALUE {1} +", null, WindowsRegistryKeys.MessageBrokerClientId, tmp);
                        }
                        _cfgClientId = tmp;
                    }
                }
                catch
                {
                    Warning("unable to read MessageBrokerClientId setting");
                }

                // Reading _cfgGroupId
                try
                {
                    tmp = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerGroupId).ToString();
                    if (!String.IsNullOrEmpty(tmp))
                    {
                        if (_cfgGroupId != tmp)
                        {
                            Debug("+ CONFIG {0} VALUE {1} +", null, WindowsRegistryKeys.MessageBrokerGroupId, tmp);
                        }
                        _cfgGroupId = tmp;
                    }
                }
                catch
                {
                    Warning("unable to read MessageBrokerGroupId setting");
                }

                // Reading _cfgTopicsIncoming
                try
                {
                    tmp = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerIncomingTopics).ToString();
                    if (!String.IsNullOrEmpty(tmp))
                    {
                        // Example: "a, b,a" is split and trimmed into "a", "b" and "a", so "a" and
                        // "b" are each added once.
                        foreach (String topic_ in tmp.Split(','))
                        {
                            String topic = topic_.Trim();
                            if (!_cfgTopicsIncoming.Contains(topic))
                            {
                                _cfgTopicsIncoming.Add(topic);
                                Debug("+ CONFIG {0} VALUE {1} +", null, WindowsRegistryKeys.MessageBrokerIncomingTopics, topic);
                            }
                        }
                    }
                }
                catch
                {
                    Warning("unable to read MessageBrokerIncomingTopics setting");
                }

                // Reading _cfgTopicsOutgoing
                try
                {
                    tmp = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerOutgoingTopics).ToString();
                    if (!String.IsNullOrEmpty(tmp))
                    {
                        foreach (String topic_ in tmp.Split(','))
                        {
                            String topic = topic_.Trim();
                            if (!_cfgTopicsOutgoing.Contains(topic))
                            {
                                _cfgTopicsOutgoing.Add(topic);
                                Debug("+ CONFIG {0} VALUE {1} +", null, WindowsRegistryKeys.MessageBrokerOutgoingTopics, topic);
                            }
                        }
                    }
                }
                catch
                {
                    Warning("unable to read MessageBrokerOutgoingTopics setting");
                }

                // Reading _cfgUser
                try
                {
                    tmp = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerUsername).ToString();
                    if (!String.IsNullOrEmpty(tmp))
                    {
                        if (_cfgUser != tmp)
                        {
                            Debug("+ CONFIG {0} VALUE {1} +", null, WindowsRegistryKeys.MessageBrokerUsername, tmp);
                        }
                        _cfgUser = tmp;
                    }
                }
                catch
                {
                    Warning("unable to read MessageBrokerUsername setting");
                }

                // Reading _cfgPassword
                try
                {
                    tmp = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerPassword).ToString();
                    if (!String.IsNullOrEmpty(tmp))
                    {
                        // The stored value is passed through Security.Decrypt before it is
                        // compared and used. The log masks the value.
                        if (_cfgPassword != Security.Decrypt(tmp))
                        {
                            Debug("+ CONFIG {0} VALUE {1} +", null, WindowsRegistryKeys.MessageBrokerPassword, "***");
                        }
                        _cfgPassword = Security.Decrypt(tmp);
                    }
                }
                catch
                {
                    Warning("unable to read MessageBrokerPassword setting");
                }
            }
            catch
            {
            }
        }
        private void ConsumerTask(CancellationToken token, Byte[] message, String topicName)
        {
            // A cancelled task returns here without counting the message.
            if (token.IsCancellationRequested)
            {
                Info("ConsumerTask cancellation required, exiting...");
                return;
            }

            // When there is no web socket task, the message is neither parsed nor forwarded, but
            // it is still counted below.
            if (_father.taskWebSockets != null)
            {
                try
                {
                    Message decoded = Message.Parser.ParseFrom(message);
                    // Bodies that are not an AnyObject are ignored without a warning.
                    if (decoded.Body.Is(AnyObject.Descriptor))
                    {
                        AnyObject obj = AnyObject.Parser.ParseFrom(decoded.Body.Value);
                        // Returns null when the name does not resolve, so neither branch matches
                        // and the message is ignored without a warning.
                        Type t = Type.GetType(obj.Type);
                        if (typeof(MeasurementCollection) == t)
                        {
                            MeasurementCollection measurement = MeasurementCollection.Parser.ParseFrom(obj.Value);
                            // Only the first item's type is checked, and the whole collection is
                            // forwarded. An empty Items list throws here and ends in the catch
                            // below.
                            if (measurement.Items[0].Type == MeasurementType.SignalGroupStatus)
                            {
                                _father.taskWebSockets.AppendToInbox(new BrokerSgdMsg(){ Data = measurement });
                            }
                        }
                        else if (typeof(EmergencyNotificationUI) == t)
                        {
                            EmergencyNotificationUI ui = EmergencyNotificationUI.Parser.ParseFrom(obj.Value);
                            _father.taskWebSockets.AppendToInbox(new BrokerEmergencyMsg(){ EmergencyStatus = ui});
                        }
                    }
                }
                catch 
                {
                    // Any parse or lookup exception drops the message with this warning; the
                    // message is still counted below.
                    Warning("discarded, unknown message");
                }
            }
            IncrementReceivedMsgCounter();
        }
        private void IncrementReceivedMsgCounter()
        {
            // Wraps explicitly, from 4294967295 to 0. In a checked build, ++ at MaxValue would
            // throw instead.
            if (_receivedMsgCounter != uint.MaxValue)
                _receivedMsgCounter++;
            else
                _receivedMsgCounter = 0;
        }
        private void IncrementSentMsgCounter()
        {
            // Uses the same explicit wrap to zero as the received counter.
            if (_sentMsgCounter != uint.MaxValue)
                _sentMsgCounter++;
            else
                _sentMsgCounter = 0;
        }
    }
}
