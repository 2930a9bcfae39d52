/*
 * Runs a WebSocket server that sits between browser or vehicle clients and the other service
 * tasks, in both directions. Incoming text from a client is one of three kinds. "MAPDATA=" sets
 * the client's user id. "WORKORDER=" carries a JSON work order. Anything else is a hex packet,
 * which is forwarded to the WCM task and also feeds a map of which clients want signal group data
 * for which controllers. Outgoing traffic comes from the task inbox read in Work and is sent
 * either to one client, to subscribed clients or to all of them. The client list and the
 * subscription map are each guarded by their own lock, and the senders copy them under that lock
 * before sending.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using OmniaWCMService.Models;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketEngine;
using SuperWebSocket;
using Braroro.Elvovia.TC.Libs.DataModels.Protobuf;


namespace OmniaWCMService
{
    /// <summary>
    /// A service task whose server and handlers are created in OnStart; Work is then called
    /// repeatedly to drain the inbox and prune stale signal group subscriptions.
    /// </summary>
    public class TaskWebSockets : OmniaWCMServiceCoreTask
    {
        /// <summary>
        /// porta
        /// </summary>
        private int _wsPort = 8082;
        /// <summary>
        /// indica se verrà abilitato anche SSL
        /// </summary>
        private bool _useSSL = false;

        /// <summary>
        /// abilita l'invio degli eventi ai client
        /// </summary>
        private bool _enableEvents = false;
        /// <summary>
        /// nome del certificato SSL
        /// </summary>
        private string _SSLCertificateName = string.Empty;
        /// <summary>
        /// password certificato SSL
        /// </summary>
        private string _SSLPassword = string.Empty;

        /// <summary>
        /// lista client connessi
        /// </summary>
        private Dictionary<string, WS> _sessions = new Dictionary<string, WS>();
        /// <summary>
        /// blocco esclusività gestione lista client WS
        /// </summary>
        private object _lockSessions = new object();

        /// <summary>
        /// bootstrap del WS
        /// </summary>
        private IBootstrap _bootstrap;

        /// <summary>
        /// mappa client interessati a sgd :
        /// fra i client possiamo avere login web (UI Gui in subordinate che attivano sgd) e login ws (veicoli a secondo della radio scelta, tlc ec..)
        /// </summary>
        private Dictionary<string, Dictionary<int, DateTime>> _signalGroupClients = new Dictionary<string, Dictionary<int, DateTime>>();
        /// <summary>
        /// blocco esclusività
        /// </summary>
        private object _lockSignalGroupClients = new object();
        /// <summary>
        /// salvata per controllo timeout
        /// </summary>
        private DateTime _now;
        /// <summary>
        /// salvata per controllo timeout
        /// </summary>
        private DateTime _lastExecutedCheckSGDCommand;
       
        /// <summary>
        /// Passes the owning service and three zero arguments to the base task; the socket server
        /// is not built here but in OnStart.
        /// </summary>
        public TaskWebSockets(OmniaWCMService ows)
            : base(ows, 0, 0, 0)
        {
        }

        public override string TaskName
        {
            get
            {
                return "WebSocket Communications";
            }
        }


        /// <summary>
        /// Pluralises by count: 1 gives "1 client", 0 gives "0 clients" and 3 gives "3 clients".
        /// </summary>
        public override string ConnectionsInfo
        {
            get
            {
                return _sessions.Count.ToString() + " client" + (_sessions.Count == 1 ? string.Empty : "s");
            }
        }

        /// <summary>
        /// Each inbox message is handed to its own Task.Run, so slow sends do not hold up this
        /// loop. Because those tasks run concurrently, clients may receive messages in a different
        /// order than the inbox held them.
        /// </summary>
        public override void Work()
        {
            OmniaMsgHeader msg;

            // The loop ends only when ReadInbox yields null, so every queued message is dispatched
            // in one call.
            while ((msg = ReadInbox()) != null)
            {
                //ogni task notificherà+" ai clienti WS i suoi messagi IPC
                if (msg.bClass == (byte)OmniaMsgHeader.TYPE.IPCCLIENT)
                {
                    // The cast result is copied into a fresh local so the lambda keeps this
                    // message; the loop variable msg is overwritten on the next iteration before
                    // the task may run.
                    var ipcMsg = (OmniaMsg)msg;
                    Task.Run(() =>
                    {
                        SendIPCMessageToClients(ipcMsg.PacketBytes);
                    });
                    // continue skips the remaining class checks once a message has been
                    // dispatched.
                    continue;
                }

                //ogni task notificherà+" ai clienti WS i suoi messagi Emergency
                if (msg.bClass == (byte)OmniaMsg.TYPE.EMERGENCY)
                {
                    var emergencyMsg = (BrokerEmergencyMsg)msg;
                    Task.Run(() =>
                    {
                        SendEmergencyToClients(emergencyMsg);
                    });
                    continue;
                }

                //ogni task notificherà+" ai clienti WS i suoi messagi SGD
                if (msg.bClass == (byte)OmniaMsg.TYPE.SGDCLIENT)
                {
                    var sgdMsg = (BrokerSgdMsg)msg;
                    Task.Run(() =>
                    {
                        SendSignalGroupDataToClients(sgdMsg.Data);
                    });
                    continue;
                }

                //ogni task notificherà+" ai clienti WS i suoi messagi Emergency SignalogMessage
                if (msg.bClass == (byte)OmniaMsg.TYPE.SIGNALOGDATA)
                {
                    // This is the last check, so no continue is needed after it.
                    var diagnosticStatus = (OmniaMsg)msg;
                    Task.Run(() =>
                    {
                        SendDiagnosticStatusMessageToClients(diagnosticStatus.PacketBytes);
                    });
                }
            }

            // _lastExecutedCheckSGDCommand starts at DateTime's default, so the first Work call
            // always runs the timeout check.
            _now = DateTime.Now;
            // Checks run about every 30 s against a 70 s expiry, so a subscription that is not
            // refreshed disappears between roughly 70 and 100 s after its last refresh, plus the
            // gap between Work calls.
            if ((_now - _lastExecutedCheckSGDCommand).TotalSeconds > 30)
            {
                _lastExecutedCheckSGDCommand = _now;                
                CheckSGDTimeouts();
            }
           
        }

        #region Bootstrap logic
        /// <summary>
        /// entry point task 
        /// </summary>
        protected override void OnStart()
        {
            // The server is built only while _bootstrap is null. OnStop does not clear it, so a
            // later OnStart on the same instance does not rebuild the server.
            if (_bootstrap == null)
            {
                try
                {   
                    // If the key is missing or not an integer, the error is logged and the port
                    // keeps its initial value 8082.
                    _wsPort = int.Parse(WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, @"WS_TCP_PORT").ToString());
                }
                catch (Exception e)
                {
                    Error("Unable to read WS port, ex: " + e.Message);
                }
                
                try
                {
                     // Events are enabled only when the value is exactly the string "1". A missing
                     // key or a non-string value throws and is ignored, leaving events off.
                     _enableEvents = (string)WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, @"EVENTS") == "1";
                }
                catch {}

                try
                {
                    // When USE_SSL is "1", the certificate name is used below as a file path and
                    // the stored password is passed through Security.Decrypt. Any failure in this
                    // block logs an error and turns SSL off.
                    _useSSL = (string)WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, @"USE_SSL") == "1";
                    if (_useSSL)
                    {
                        _SSLCertificateName = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, @"SSL_CERTIFICATE_NAME").ToString();
                        _SSLPassword = Security.Decrypt(WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, @"SSL_CERTIFICATE_PWD").ToString());
                    }
                }
                catch (Exception e)
                {
                    Error("Unable to read SSL Section, ex: " + e.Message);
                    _useSSL = false;
                }

                var rootConfig = new RootConfig
                {
                    DisablePerformanceDataCollector = true,
                };

                // Handlers are attached before Setup and Start so that no early connection or
                // message is missed.
                var ws = new WebSocketServer();
                ws.NewMessageReceived += new SessionHandler<WebSocketSession, string>(socketServer_NewMessageReceived);
                ws.NewSessionConnected += new SessionHandler<WebSocketSession>(socketServer_NewSessionConnected);
                ws.SessionClosed += new SessionHandler<WebSocketSession, CloseReason>(socketServer_SessionClosed);
                // Plain TCP on all interfaces, capped at 1000 concurrent connections.
                var serverConfig = new ServerConfig
                {
                    Name = "WCM",
                    Ip = "Any",
                    Port = _wsPort,
                    Mode = SocketMode.Tcp,
                    MaxConnectionNumber = 1000
                };

                // The TLS configuration replaces the plain one only when both certificate path and
                // password are non-empty; otherwise the plain configuration built above is used.
                if (_useSSL)
                {
                    if (!string.IsNullOrEmpty(_SSLCertificateName) && !string.IsNullOrEmpty(_SSLPassword))
                    {
                        serverConfig = new ServerConfig
                        {
                            Name = "WCM",
                            Ip = "Any",
                            Port = _wsPort,
                            Mode = SocketMode.Tcp,
                            MaxConnectionNumber = 1000,
                            Security = "Tls",
                            Certificate = new CertificateConfig
                            {
                                FilePath = _SSLCertificateName,
                                Password = _SSLPassword
                            }
                        };
                    }
                    else
                    {
                        Error("Invalid SSL Configuration, SSL will not be enabled, check settings page.");
                    }
                }


                // Applies the root and server configuration to the server; the bootstrap below
                // takes this prepared instance.
                ws.Setup(
                    rootConfig,
                    serverConfig
            );

                // The bootstrap receives its own RootConfig and the already configured server as
                // its only server.
                _bootstrap = new DefaultBootstrap(
                    new RootConfig
                    {
                        DisablePerformanceDataCollector = true
                    },
                    new[] { ws });

                // Once started, the three handlers run on the socket library's threads,
                // concurrently with Work and the send tasks; this is why _sessions and
                // _signalGroupClients are only touched under their locks.
                _bootstrap.Start();

                Info(string.Format("Start listening to port: {0}{1}", _wsPort,  (_useSSL ? " - SSL enabled" : "")));
            }
        }

        /// <summary>
        /// esci
        /// </summary>
        protected override void OnStop()
        {
            // Stop failures are swallowed, so shutting down the task never throws from here.
            try
            {
                if (_bootstrap != null)
                {
                    _bootstrap.Stop();
                }
            }
            catch { }
        }
        #endregion

        /// <summary>
        /// Dispatches on the text prefix: MAPDATA and WORKORDER return early, and any other
        /// non-empty text is treated as a hex packet. Exceptions not caught inside are logged as a
        /// warning by the outer catch.
        /// </summary>
        private void socketServer_NewMessageReceived(WebSocketSession session, string value)
        {
            try
            {
                if (string.IsNullOrEmpty(value)) return;

                // messaggio mappa x utente
                if (value.StartsWith(@"MAPDATA="))
                {
                    lock (_lockSessions)
                    {
                        string sessionKey = session.RemoteEndPoint.Address.ToString() + @"-" + session.RemoteEndPoint.Port.ToString();
                        if (_sessions.ContainsKey(sessionKey))
                        {
                            int tiud = -1;
                            try
                            {
                                // Everything after the first '=' is parsed. "MAPDATA=42" gives 42,
                                // while "MAPDATA=abc" fails to parse and leaves -1.
                                tiud = int.Parse(value.Substring(value.IndexOf(@"=") + 1));
                            }
                            catch { }

                            _sessions[sessionKey].UserID = tiud;

                            // Any non-negative id enables emergency delivery, and -1 disables it.
                            // SendEmergencyToClients filters on both EmergencyEnabled and UserID.
                            // MAPDATA from a key not in _sessions is ignored.
                            if (tiud > -1)
                            {
                                _sessions[sessionKey].EmergencyEnabled = true;
                            }
                            else
                            {
                                _sessions[sessionKey].EmergencyEnabled = false;
                            }

                            Debug("received mapdata for {0} - EmergencyEnabled={1}, TIUD={2}", null, sessionKey, _sessions[sessionKey].EmergencyEnabled, tiud);
                        }
                    }

                    return;
                }             

                // messaggio client webservice
                if (value.StartsWith(@"WORKORDER="))
                {
                    try
                    {
                        // Substring(10) drops the ten characters of "WORKORDER=". Bad JSON is
                        // swallowed and a null result is dropped, so the client gets no feedback
                        // either way.
                        var wo = JsonConvert.DeserializeObject<WorkOrder>(value.Substring(10));

                        if (wo != null)
                        {
                            var appMsg = new ClientWorkOrderCommand();
                            appMsg.Data = wo;

                            if (_father.taskMessaging != null)
                            {
                                _father.taskMessaging.AppendToInbox(appMsg);
                            }
                        }
                    }
                    catch { }

                    return;
                }

                // messaggio generico
                byte[] packetBytes = StringUtils.HexStringToByteArray(value);
                // The buffer is the header followed by the decoded payload. Byte 0 is the channel,
                // bytes 1–4 the IPv4 address, bytes 5–6 the port, byte 7 the size, bytes 8–11 a
                // zero int, and the timestamp starts at 12.
                var msg = new byte[packetBytes.Length + OmniaMsgHeader.iHeadSize];
                //canale destinatario del messaggio IPC: 1=web
                msg[0] = 1;// (byte)OmniaMsgHeader.CHANNEL.WEB;

                var ip = session.RemoteEndPoint.Address.GetAddressBytes();
                // Only a four-byte (IPv4) address is copied; for other address lengths bytes 1–4
                // stay zero.
                if (ip.Length == 4)
                {
                    msg[1] = ip[0];
                    msg[2] = ip[1];
                    msg[3] = ip[2];
                    msg[4] = ip[3];
                }

                // The cast keeps the port's 16 bits but ports above 32767 become negative, for
                // example 51234 becomes -14302; the bytes written are the same.
                short port = (short)session.RemoteEndPoint.Port;
                OmniaMsgHeader.ShortToByteArray(msg, 5, port);

                //size
                msg[7] = (byte)msg.Length;
                OmniaMsgHeader.IntToByteArray(msg, 8, 0);
                DateTime timestamp = DateTime.Now;
                OmniaMsgHeader.PutTimestamp(msg, 12, timestamp);
                for (int i = 0; i < packetBytes.Length; i++)
                {
                    msg[i + OmniaMsgHeader.iHeadSize] = packetBytes[i];
                }

                // The packet goes to the WCM task as an IPC server request only if that task
                // exists; errors while queueing are ignored and processing continues with the SGD
                // bookkeeping.
                if (_father.taskWCM != null)
                {
                    try
                    {
                        var appMsg = new OmniaMsg();

                        appMsg.timestamp = timestamp;
                        appMsg.PacketBytes = msg;
                        appMsg.bClass = (byte)OmniaMsg.TYPE.IPCSERVER;
                        appMsg.bType = (byte)OmniaMsg.BCLASSIPCSERVER.OMNIX_REQUEST;


                        _father.taskWCM.AppendToInbox(appMsg);
                    }
                    catch { }
                }

                //SGD: su appKey ho identificativo controllore, discrimino inseguito 
                #region SGD

                int ctrlID = -1;
                bool isActive = false;
                lock (_lockSignalGroupClients)
                {
                    // Every hex packet passes through this step. If no key can be derived from it,
                    // a warning is logged and ctrlID stays -1, which also blocks the command sent
                    // below.
                    string msgKey = OmniaMsgHeader.GetMessageKey(msg);
                    if (!string.IsNullOrEmpty(msgKey))
                    {
                        // The controller id is the int at offset 20, and byte 19 equal to 1 means
                        // start; any other value means stop.
                        ctrlID = OmniaMsgHeader.ByteArrayToInt(msg, 20);
                        isActive = msg[19] == 1;

                        // For a known client, a start adds the controller or refreshes its
                        // timestamp. A stop removes the controller and drops the client entry once
                        // it has none left. For an unknown client, only a start creates an entry,
                        // and a stop is ignored.
                        if (_signalGroupClients.ContainsKey(msgKey))
                        {
                            if (isActive)
                            {
                                if (!_signalGroupClients[msgKey].ContainsKey(ctrlID))
                                {
                                    _signalGroupClients[msgKey].Add(ctrlID, timestamp);
                                }
                                else
                                {
                                    _signalGroupClients[msgKey][ctrlID] = timestamp;
                                }
                            }
                            else
                            {
                                if (_signalGroupClients[msgKey].ContainsKey(ctrlID))
                                {
                                    _signalGroupClients[msgKey].Remove(ctrlID);
                                }
                                if (_signalGroupClients[msgKey].Count == 0)
                                {
                                    _signalGroupClients.Remove(msgKey);
                                }
                            }
                        }
                        else
                        {
                            if (isActive)
                            {
                                _signalGroupClients.Add(msgKey, new Dictionary<int, DateTime>());
                                _signalGroupClients[msgKey].Add(ctrlID, timestamp);
                                Info("new SGD request: ctrlID " + ctrlID + " - received from ip: " + session.RemoteEndPoint.Address.ToString() + " port: " + session.RemoteEndPoint.Port.ToString());
                            }
                        }
                    }
                    else
                    {
                        Warning("unable to manage new SGD request from ip: " + session.RemoteEndPoint.Address.ToString() + " port: " + session.RemoteEndPoint.Port.ToString());
                    }
                }

                // Both start and stop requests are forwarded to the messaging task; this is
                // reached only when a key was found and the parsed id is not negative.
                if (ctrlID > -1)
                {
                    try
                    {
                        var appMsg = new ClientSgdCommand();
                        appMsg.idSender = ctrlID;
                        appMsg.IsRequestActive = isActive;

                        if (_father.taskMessaging != null)
                        {
                            _father.taskMessaging.AppendToInbox(appMsg);
                        }
                    }
                    catch { }
                }

                #endregion
            }
            catch (Exception ex)
            {
                // Catches failures such as invalid hex text, so one bad message only logs a
                // warning and the session stays open.
                var msg = @"Unable to parse new message, ex: " + ex.Message;
                Warning(msg);
            }

        }

        /// <summary>
        /// A new client is registered with emergency delivery off until it sends MAPDATA. A key
        /// that is already present is left unchanged.
        /// </summary>
        private void socketServer_NewSessionConnected(WebSocketSession session)
        {
            lock (_lockSessions)
            {
                string sessionKey = session.RemoteEndPoint.Address.ToString() + @"-" + session.RemoteEndPoint.Port.ToString();
                if (!_sessions.ContainsKey(sessionKey))
                {
                    _sessions.Add(sessionKey, new WS
                    {
                        Session = session,
                        EmergencyEnabled = false
                    });

                    Info(@"New WebSocket client, ip: " + session.RemoteEndPoint.Address.ToString() + @" port: " + session.RemoteEndPoint.Port.ToString());
                }
            }

        }

        /// <summary>
        /// Only the client entry is removed here. Its signal group subscriptions stay until
        /// CheckSGDTimeouts expires them, and until then SendSignalGroupDataToClients skips them
        /// because the key is no longer in the session copy.
        /// </summary>
        private void socketServer_SessionClosed(WebSocketSession session, CloseReason reason)
        {
            Info(@"WebSocket client with ip: " + session.RemoteEndPoint.Address.ToString() + @" and port: " + session.RemoteEndPoint.Port.ToString() + @" has closed by this reason: " + reason.ToString());

            lock (_lockSessions)
            {
                string sessionKey = session.RemoteEndPoint.Address.ToString() + @"-" + session.RemoteEndPoint.Port.ToString();
                if (_sessions.ContainsKey(sessionKey))
                {
                    _sessions.Remove(sessionKey);
                }
            }
        }

        /// <summary>
        /// The client dictionary is copied under the lock so the sends below run without holding
        /// it. Ordinary packets go only to the client whose key the packet carries, while log
        /// packets are broadcast as events when _enableEvents is set.
        /// </summary>
        private void SendIPCMessageToClients(byte[] vRec)
        {
            Dictionary<string, WS> sessionsToSend;
            lock (_lockSessions)
            {
                sessionsToSend = new Dictionary<string, WS>(_sessions);
            }

            //dati web comm
            try
            {
                if (vRec[(int)CommPacketOffsets.MSG_ID] != (byte) CommPacketOffsets.LOG_MSG_ID)
                {
                    // No key, or a key for a client that has already disconnected, means the
                    // packet is dropped without an error.
                    string msgKey = OmniaMsgHeader.GetMessageKey(vRec);
                    if (!string.IsNullOrEmpty(msgKey) && sessionsToSend.ContainsKey(msgKey))
                    {
                        var ws = sessionsToSend[msgKey];
                        var msg = new OmniaWebSocketData();
                        msg.MessageId = vRec[(int)CommPacketOffsets.MSG_ID];

                        //0 - 17
                        var header = new byte[OmniaMsgHeader.iHeadSize];
                        //18 - n
                        int bodyLenght = vRec.Length - OmniaMsgHeader.iHeadSize;
                        // The body is everything after the header; with the 18-byte header marked
                        // in the comments, a 30-byte packet gives a 12-byte body. Both parts are
                        // sent as hex strings inside the JSON object.
                        var body = new byte[bodyLenght];

                        Array.Copy(vRec, 0, header, 0, OmniaMsgHeader.iHeadSize);
                        Array.Copy(vRec, OmniaMsgHeader.iHeadSize, body, 0, bodyLenght);

                        msg.Header = StringUtils.ByteArrayToHexString(header);
                        msg.Body = StringUtils.ByteArrayToHexString(body);
                        msg.LogMsg = string.Empty;

                        // serialize into JSON string
                        var json = JsonConvert.SerializeObject(msg);

                        //invio dati codificati ad applicazione browser
                        ws.Session.Send(json);
                    }

                }
                else if(_enableEvents)
                {
                    // Log events become a small dynamic JSON object instead of the hex header and
                    // body form.
                    dynamic msg = new ExpandoObject();

                    msg.MessageId = vRec[(int)CommPacketOffsets.MSG_ID];
                    msg.id = OmniaMsgHeader.ByteArrayToInt(vRec, (int)CommPacketOffsets.EVENT_ID);
                    msg.title = Encoding.ASCII.GetString(vRec, (int)CommPacketOffsets.EVENT_TITLE, vRec[(int)CommPacketOffsets.EVENT_TITLE_LENGHT]);
                    // The description starts right after the title. With a title length byte of 5,
                    // it starts at EVENT_TITLE + 5 and is as long as the EVENT_DESC_LENGHT byte
                    // says.
                    msg.description = Encoding.ASCII.GetString(vRec, (int)CommPacketOffsets.EVENT_TITLE + vRec[(int)CommPacketOffsets.EVENT_TITLE_LENGHT], vRec[(int)CommPacketOffsets.EVENT_DESC_LENGHT]);
                    // serialize into JSON string
                    string json = JsonConvert.SerializeObject(msg);
                                       
                    foreach (var sess in sessionsToSend.Values)
                    {
                        sess.Session.Send(json);
                    }
                }
            }
            catch (Exception ex)
            {
                // An index or send failure ends the whole attempt, so clients later in the
                // broadcast loop do not receive the event.
                Warning("unable to send SGM message to clients", ex);
            }
        }
        /// <summary>
        /// route messaggio ricevuto da un task dell'expert (esempio SGD01 data per veicoli)
        /// </summary>
        /// <param name="collection"></param>
        private void SendSignalGroupDataToClients(MeasurementCollection collection)
        {
            // Both shared maps are copied under their locks before the work below, so incoming
            // requests and timeout pruning can change the live maps while this runs.
            Dictionary<string, Dictionary<int, DateTime>> signalGroupClients;
            Dictionary<string, WS> sessionsToSend;
            DateTime timestamp;

            // An empty collection returns before any locking or copying.
            if (collection.Items.Count == 0)
                return;

            lock (_lockSessions)
            {
                sessionsToSend = new Dictionary<string, WS>(_sessions);
            }

            lock (_lockSignalGroupClients)
            {
                 // The inner dictionaries are copied too, not just the outer one, so the parallel
                 // loop never reads a dictionary that the message handler or CheckSGDTimeouts is
                 // changing.
                 signalGroupClients = _signalGroupClients.ToDictionary(x => x.Key, x => new Dictionary<int, DateTime>(x.Value));
            }

            if (signalGroupClients == null)
                return;

            // With no subscribed clients there is nobody to send to, so no packet is built.
            if (!signalGroupClients.Any())
                return;

            try
            {
                // The first item's measurement time, converted to local time, stamps the packets
                // for every controller in this collection.
                timestamp = collection.Items[0].MeasurementTime.ToDateTime();
                timestamp = timestamp.ToLocalTime();

                // Items are grouped by the owner of their first sample, and each group then
                // produces one packet for one controller.
                var groupedByOwner = collection.Items.GroupBy(x => x.Samples[0].Origin.Owner);

                if (groupedByOwner != null)
                {
                    // Groups are processed concurrently, so sends to the same client can happen
                    // from several threads at once and arrive in any order.
                    Parallel.ForEach(groupedByOwner, value =>
                    {
                        int? controllerId = null;
                        try
                        {                          
                            // The owner string must parse as an int; if it does not, a warning is
                            // logged and this group is skipped.
                            controllerId = int.Parse(value.First().Samples[0].Origin.Owner);
                        }
                        catch
                        {
                            Warning("unable to read controller id from signal group data received from message broker");
                        }

                        if (!controllerId.HasValue)
                            return;

                        // Selects the clients that have this controller among their active
                        // requests; the group is dropped if there are none.
                        var groupClient = signalGroupClients.Where(x => x.Value.ContainsKey(controllerId.Value));

                        if (groupClient == null)
                            return;

                        if (!groupClient.Any())
                            return;

                        // Each item carrying a Count sample becomes one state byte in the packet.
                        var items = value.Where(x => x.Samples.Any(a => a.Type.Type == SampleType.Count));
                        var items_CycleValue = value.Where(x => x.Samples.Any(a => a.Type.Type == SampleType.CycleValue));

                        byte cycleValue = 0;
                        if (items_CycleValue != null)
                        {
                            // The single-value fields are read only when exactly one item carries
                            // that sample type, and only values from 0 to 254 are accepted. A
                            // cycle value of 300 or a missing sample leaves 0, and a parse failure
                            // here aborts the whole send through the outer catch.
                            if (items_CycleValue.Count() == 1)
                            {
                                var cycleVal = int.Parse(items_CycleValue.First().Samples.Where(s => s.Type.Type == SampleType.CycleValue).First().Value.Unpack<AnyInteger>().Value.ToString());
                                if (cycleVal >= 0 && cycleVal < 255)
                                {
                                    cycleValue = (byte)cycleVal;
                                }
                            }                          
                        }

                        //mappato su sample type 64
                        var items_CurrentPlanStart = value.Where(x => x.Samples.Any(a => a.Type.Type == SampleType.CurrentPlanStart));

                        byte CurrentPlanStart = 0;
                        if (items_CurrentPlanStart != null)
                        {
                            if (items_CurrentPlanStart.Count() == 1)
                            {
                                var cycleVal = int.Parse(items_CurrentPlanStart.First().Samples.Where(s => s.Type.Type == SampleType.CurrentPlanStart).First().Value.Unpack<AnyInteger>().Value.ToString());
                                if (cycleVal >= 0 && cycleVal < 255)
                                {
                                    CurrentPlanStart = (byte)cycleVal;
                                }
                            }                          
                        }

                        //mappato su sample type 63
                        var items_CurrentScheduledDynamicPlanID = value.Where(x => x.Samples.Any(a => a.Type.Type == SampleType.CurrentScheduledDynamicPlanID));

                        //valori 0-254, 255 =auto
                        byte selectedPlanID = 0xFF;
                        // If the sample is missing, repeated or out of range, the plan id stays
                        // 255.
                        if (items_CurrentScheduledDynamicPlanID != null)
                        {
                            if (items_CurrentScheduledDynamicPlanID.Count() == 1)
                            {
                                var cycleVal = int.Parse(items_CurrentScheduledDynamicPlanID.First().Samples.Where(s => s.Type.Type == SampleType.CurrentScheduledDynamicPlanID).First().Value.Unpack<AnyInteger>().Value.ToString());
                                if (cycleVal >= 0 && cycleVal < 255)
                                {
                                    selectedPlanID = (byte)cycleVal;
                                }
                            }
                        }
                        
                        //usato solo da argo3.
                        var items_DetailsType = value.Where(x => x.Samples.Any(a => a.Type.Type == SampleType.DetailsType));
                                     
                        //usato solo da argo3.
                        byte DetailsType = 0;
                        if (items_DetailsType != null)
                        {
                            if (items_DetailsType.Count() == 1)
                            {
                                var cycleVal = int.Parse(items_DetailsType.First().Samples.Where(s => s.Type.Type == SampleType.DetailsType).First().Value.Unpack<AnyInteger>().Value.ToString());
                                if (cycleVal >= 0 && cycleVal < 255)
                                {
                                    DetailsType = (byte)cycleVal;
                                }
                            }
                        }

                        //preparo segnalazione da inviare al client WS
                        var msg = new byte[24 + items.Count() + 8];
                        msg[0] = (byte) CommPacketOffsets.SIGNAL_GROUP_ID;//0x02
                        // Byte 8 holds hundredths of a second; 470 ms gives 47.
                        msg[8] = (byte)(timestamp.Millisecond / 10);
                        OmniaMsgHeader.PutTimestamp(msg, 12, timestamp);
                        // The controller id takes the four bytes right after the header, ending
                        // just before the signal group data offset noted on the next line.
                        OmniaMsgHeader.IntToByteArray(msg, OmniaMsgHeader.iHeadSize, controllerId.Value);
                        int j = (int) CommPacketOffsets.SIGNAL_GROUP_DATA;//22
                        msg[j++] = (byte) items.Count();
                        msg[j++] = 1;
                        foreach (var item in items)
                        {
                            // Each state byte is the first sample's integer value, cut to its low
                            // byte by the cast.
                            msg[j++] = (byte)item.Samples[0].Value.Unpack<AnyInteger>().Value;//10=msg[22]+4+2+1+1+4
                        }
                        msg[j++] = cycleValue;
                        msg[j++] = CurrentPlanStart;
                        msg[j++] = selectedPlanID;
                        // These trailing bytes are always written as zero.
                        msg[j++] = 0 /*TT b2*/;
                        msg[j++] = 0 /*TT b1*/;
                        msg[j++] = 0 /*TT b0*/ ;
                        msg[j++] = 0 /*Value id byte 0 IF = MainStreetGreenLevelRequest */ ;
                        msg[j++] = DetailsType;


                        // After the last write, j equals the buffer length as traced above (36 for
                        // 4 items), and it is stored as the size byte.
                        msg[7] = (byte)j;
                        // This uses the same JSON wrapping as the IPC path: a message id plus hex
                        // header and hex body.
                        OmniaWebSocketData forSend = new OmniaWebSocketData();
                        forSend.MessageId = msg[0];

                        //0 - 17
                        byte[] header = new byte[OmniaMsgHeader.iHeadSize];
                        //18 - n
                        int bodyLenght = msg.Length - OmniaMsgHeader.iHeadSize;
                        var body = new byte[bodyLenght];

                        Array.Copy(msg, 0, header, 0, OmniaMsgHeader.iHeadSize);
                        Array.Copy(msg, OmniaMsgHeader.iHeadSize, body, 0, bodyLenght);

                        forSend.Header = StringUtils.ByteArrayToHexString(header);
                        forSend.Body = StringUtils.ByteArrayToHexString(body);
                        forSend.LogMsg = string.Empty;

                        // serialize into JSON string
                        var json = JsonConvert.SerializeObject(forSend);

                        // Only subscribers that are still connected receive the packet; one JSON
                        // string is shared by all of them.
                        foreach (KeyValuePair<string, Dictionary<int, DateTime>> webClient in groupClient)
                        {
                            if (sessionsToSend.ContainsKey(webClient.Key))
                            {
                                sessionsToSend[webClient.Key].Session.Send(json);
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside the parallel loop come out of Parallel.ForEach wrapped
                // in an AggregateException and are logged here. Groups that had already finished
                // keep their sends.
                Warning("unable to send signal group data to clients", ex);
            }
        }

        /// <summary>
        /// specifico messaggio da work order manager
        /// </summary>
        /// <param name="data"></param>
        private void SendDiagnosticStatusMessageToClients(byte[] data)
        {
            // The payload bytes are decoded as UTF-8 text and broadcast under a fixed header to
            // every connected client, with no subscription or user filter.
            Dictionary<string, WS> sessionsToSend;
            lock (_lockSessions)
            {
                sessionsToSend = new Dictionary<string, WS>(_sessions);
            }

            //dati web elvovia
            try
            {
                var msg = new OmniaWebSocketData();
                msg.Header = "Diagnostic status message";
                msg.Body = Encoding.UTF8.GetString(data);
                msg.LogMsg = string.Empty;

                // serialize into JSON string
                var json = JsonConvert.SerializeObject(msg);

                //invio dati codificati ad applicazione browser
                foreach (var ws in sessionsToSend.Values)
                {
                    ws.Session.Send(json);
                }
            }
            catch { }
        }

        /// <summary>
        /// route messaggio ricevuto da un task dell'expert (notifica SMS/EMAIL per utenti LOGIN WS)
        /// </summary>
        /// <param name="message"></param>
        private void SendEmergencyToClients(BrokerEmergencyMsg message)
        {

            // The matching sessions are materialised with ToList inside the lock, so the loop
            // below iterates a private list, not the live dictionary.
            IEnumerable<KeyValuePair<string, WS>> emergencySessionsToSend = null;
            //recupero sessioni con emergency attivo e per un tiud valido (login abilitato a notifiche emergency)
            lock (_lockSessions)
            {
                // A client qualifies only after a MAPDATA with a non-negative id equal to the
                // message's UserId. Because -1 always comes with EmergencyEnabled false, a message
                // for user -1 reaches no one.
                emergencySessionsToSend = _sessions.Where(x => x.Value.EmergencyEnabled && x.Value.UserID == message.EmergencyStatus.UserId).ToList();
                
            }

            //spedisco messaggio alle sessioni in chiaro
            if (emergencySessionsToSend != null)
            {
                foreach (KeyValuePair<string, WS> session in emergencySessionsToSend)
                {
                    try
                    {
                        // The notification text is sent as-is, not wrapped in JSON. Each send has
                        // its own try, so one failed client does not stop delivery to the others.
                        session.Value.Session.Send(message.EmergencyStatus.Notification);
                    }
                    catch { }
                }
            }
           
        }

        /// <summary>
        /// Removes controller subscriptions not refreshed for more than 70 seconds and drops
        /// clients left with none.
        /// </summary>
        private void CheckSGDTimeouts()
        {
            DateTime now = DateTime.Now;
            lock (_lockSignalGroupClients)
            {
                // The outer list and each inner dictionary are iterated as copies so that entries
                // can be removed from the live maps during the loop.
                foreach (KeyValuePair<string, Dictionary<int, DateTime>> item in _signalGroupClients.ToList())
                {
                    foreach (KeyValuePair<int, DateTime> value in new Dictionary<int, DateTime>(item.Value))
                    {
                        // A subscription refreshed at t=0 is still kept at a check at t=65 s but
                        // removed at a check at t=75 s.
                        if ((now - value.Value).TotalSeconds > 70)
                        {
                            _signalGroupClients[item.Key].Remove(value.Key);
                        }
                    }
                    // item.Value is the same inner dictionary that the removals above changed, so
                    // this count already reflects them.
                    if (item.Value.Count == 0)
                    {
                        _signalGroupClients.Remove(item.Key);
                    }
                }
            }
        }     
    }
}
