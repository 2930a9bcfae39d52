/*
 * Bridges an IPC link and the web socket task. Each work cycle polls the IPC library and forwards
 * every received packet, wrapped as an IPCCLIENT message, to the service's web socket task. It
 * then sends every message queued in this task's inbox to the peer named by _ipcStrConnTo. OnStart
 * creates and logs on the IPC object before the worker thread first calls Work, and OnStop logs
 * off and drops it.
 */
using System;
using System.Linq;

using IPCLib;

namespace OmniaWCMService
{
    // -------------------------------------------------------------------------
    // TaskWCM
    // -------------------------------------------------------------------------

    public class TaskWCM : OmniaWCMServiceCoreTask
    {
        // members

        private CIPC        _ipc = null;                                            // IPC object

        /// <summary>
        /// Counts received packets for ConnectionsInfo and is reset to 0 on reaching int.MaxValue,
        /// so it never overflows.
        /// </summary>
        private int         _msgCounter = 0;                    
        private string      _ipcStrConnTo = "SGM";

        private string      _ipcMyName = "WCM";
        private const string _ipcStrTraceFile = "ipcWCM.log";


        public TaskWCM(OmniaWCMService ows)
            : base (ows)
        {
        }

        public override string TaskName
        {
            get
            {
                return "Omnia Server Connections";
            }
        }


        // -------------------------------------------------------------------------
        // Work
        // -------------------------------------------------------------------------

        public override void Work()
        {
            try
            {
                _ipc.Gestore_SPX();

                byte[] packetBytes;
                // Drains every waiting packet, stopping once ReceiveData returns 0 or less.
                while (_ipc.ReceiveData(out packetBytes, "anysender") > 0)
                {
                    if (++_msgCounter == int.MaxValue)
                        _msgCounter = 0;
                    OmniaMsg msg = new OmniaMsg();
                    msg.PacketBytes = packetBytes;
                    msg.bClass = (byte)OmniaMsgHeader.TYPE.IPCCLIENT;
                    msg.bType = 0x03;   // DEVICE_TC        for CGI
                    // When the service has no web socket task, received packets are discarded
                    // without logging.
                    if (_father.taskWebSockets != null)
                        _father.taskWebSockets.AppendToInbox(msg);
                }

                OmniaMsgHeader om;
                while ((om = ReadInbox()) != null)
                {
                    // The cast expects every inbox entry to be an OmniaMsg. Any other type throws
                    // here, and the catch below ends this cycle's sending, leaving the remaining
                    // entries for the next cycle.
                    OmniaMsg msg = (OmniaMsg)om;
                    _ipc.SendData(msg.PacketBytes, msg.PacketBytes.Length, _ipcStrConnTo);
                }
            }
            catch (Exception ex)
            {
                // Only the exception text is logged, not the exception object, so no stack trace
                // reaches the log.
                Error("Exception, ex: " + ex.Message);
            }
        }

        protected override void OnStart()
        {
            _ipc = new CIPC(2048);                                              // instatiate ipc lib (with max 2048 byte msg size)
            _ipc.EnableTraceSuFile(GetWorkingFolder() + _ipcStrTraceFile);      // enabel log on file
            _ipc.strInitFile = GetWorkingFolder() + "spxtcp.dat";               // ini file for tcp addresses
            // A nonzero logon result is logged, and start continues.
            if (_ipc.Init_SPX(_ipcMyName) != 0)                                 // clear all information in SPx (logon)
                Error(_ipc.GetError_SPX());
        }

        protected override void OnStop()
        {
            if (_ipc != null)
            {
                _ipc.Close_SPX();                                               // logout from SPx
                // Clearing the reference makes ConnectionsInfo report "faulty" after stop.
                _ipc = null;
            }
        }

        public override String ConnectionsInfo
        {
            get
            {
                // The peer counts as connected only when Info_SPX returns 1, giving e.g. "SGM 12
                // recv". Any other result, or no IPC object, gives "SGM faulty".
                return _ipcStrConnTo + (_ipc != null && _ipc.Info_SPX(_ipcStrConnTo) == 1 ? " " + _msgCounter.ToString() + " recv" : " faulty");
            }
        }
    }
}
