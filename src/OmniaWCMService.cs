/*
 * Keeps four worker tasks in a fixed-size array and supervises them from one background watchdog
 * thread. Starting sets a running flag, allocates an empty array and starts the watchdog. Every 60
 * seconds the watchdog stops any running task whose WorkingCounter stayed at zero since the
 * previous pass and resets the counters of the others. On a pass that removed nothing, it creates
 * each missing task and starts it if the task reports itself enabled. Typed properties map each
 * task class to its fixed slot in the shared array, and stopping clears the flag, stops and
 * removes every task, drops the array and aborts the watchdog.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using OmniaWCMService.Tasks;


namespace OmniaWCMService
{
    /// <summary>
    /// The OmniaService base drives the lifecycle through the StartService and StopService
    /// overrides below.
    /// </summary>
    public class OmniaWCMService : OmniaService
    {
        /// <summary>
        /// TaskList indexes
        /// </summary>
        static int _taskWCMIndex = 0;
        static int _taskWebSocketsIndex = 1;
        static int _taskWebServerIndex = 2;
        static int _taskMessagingIndex = 3;
        /// <summary>
        /// Sizes the array in ServiceStart, so it must stay greater than every slot index above or
        /// the typed properties would index past the end.
        /// </summary>
        static int _taskListLength = 4;


        /// <summary>
        /// WatchDog thread that monitor service tasks
        /// </summary>
        Thread _watchDog;

        /// <summary>
        /// Object that mantains tasks' references
        /// </summary>
        OmniaWCMServiceCoreTask[] _taskList;

        /// <summary>
        /// Boolean to stop while task
        /// </summary>
        bool _isStarted;

        /// <summary>
        /// Designer components container
        /// </summary>
        private IContainer components;


        /// <summary>
        /// OmniaWCMService constructor
        /// </summary>
        public OmniaWCMService()
        {
            // Initialize components
            InitializeComponent();
        }

        /// <summary>
        /// <see cref="OmniaService.StartService"/>
        /// </summary>
        protected override void StartService()
        {
           ServiceStart();
        }

        /// <summary>
        /// <see cref="OmniaService.StopService"/>
        /// </summary>
        protected override void StopService()
        {
           ServiceStop();
        }


        /// <summary>
        /// Start service: create the task list and start the WatchDog thread
        /// </summary>
        private void ServiceStart()
        {
            try
            {
                // Set before the thread starts so that the watchdog's first loop check sees true
                // and does not exit at once.
                _isStarted = true;
                // task istantiation
                _taskList = new OmniaWCMServiceCoreTask[_taskListLength];

                // Watchdog istantiation
                _watchDog = new Thread(WatchDog);

                // start
                _watchDog.Start();
            }
            catch (Exception ex)
            {
                // Failures are only logged and not rethrown, so StartService returns normally even
                // when the watchdog was not started.
                Logger.Instance.Error(ServiceName + " on startService ex: " + ex.Message);
            }
        }

        /// <summary>
        /// stop service
        /// </summary>
        private void ServiceStop()
        {
            // Cleared first so the watchdog loop ends at its next check even if the abort below
            // fails.
            _isStarted = false;

            // stop and remove tasks
            if (_taskList != null)
            {
                for (int i = 0; i < _taskList.Length; i++)
                {
                    try
                    {
                        // An empty slot (never created, or emptied by the watchdog) makes this
                        // call throw, and the catch logs it as null; the loop still goes on to the
                        // remaining slots.
                        _taskList[i].Stop();
                        _taskList[i] = null;
                    }
                    catch (Exception)
                    {
                        // Tells a failing Stop on a real task apart from an empty slot; a task
                        // whose Stop failed is left in its slot.
                        if (_taskList[i] != null)
                        {
                            Logger.Instance.Error(ServiceName + ": an error occurred stopping task '" + _taskList[i].TaskName + "'");
                        }
                        else
                        {
                            Logger.Instance.Error(ServiceName + ": an error occurred stopping task n°'" + i + "', because is null!!");
                        }
                    }
                }
            }

            // After this the typed properties and the watchdog's scan throw on the null array
            // until the next ServiceStart allocates a new one.
            _taskList = null;

            // stop watchdog
            try
            {
                // If ServiceStart failed before the thread was assigned, _watchDog is null on the
                // first stop and the resulting exception is caught and logged.
                _watchDog.Abort();
            }
            catch (Exception)
            {
                Logger.Instance.Error(ServiceName + ":unable to stop WatchDog");
            }
        }

        #region Tasks' references
        

        /// <summary>
        /// Each typed property reads or writes one fixed slot; the getter returns null for an empty
        /// slot and throws InvalidCastException if the slot holds another task type.
        /// </summary>
        public TaskWebSockets taskWebSockets
        {
           get
           {
               return (TaskWebSockets)_taskList[_taskWebSocketsIndex];
           }
           set
           {
               _taskList[_taskWebSocketsIndex] = value;
           }
        }

        public TaskWCM taskWCM
        {
            get
            {
                return (TaskWCM)_taskList[_taskWCMIndex];
            }
            set
            {
                _taskList[_taskWCMIndex] = value;
            }
        }

        public TaskWebServer taskWebServer
        {
            get
            {
                return (TaskWebServer)_taskList[_taskWebServerIndex];
            }
            set
            {
                _taskList[_taskWebServerIndex] = value;
            }
        }

        public TaskMessaging taskMessaging
        {
            get
            {
                return (TaskMessaging)_taskList[_taskMessagingIndex];
            }
            set
            {
                _taskList[_taskMessagingIndex] = value;
            }
        }

        /// <summary>
        /// Task reference object
        /// </summary>
        public OmniaWCMServiceCoreTask[] TaskList
        {
            // Returns the same array instance the watchdog scans, so writes through it change what
            // is supervised.
            get
            {
                return _taskList;
            }
        }
        #endregion

        /// <summary>
        /// Watchdog function
        /// </summary>
        protected void WatchDog()
        {
            // While main task is running
            while (_isStarted)
            {
                // When a pass removes a task, nothing is created on that pass, so the replacement
                // comes on the next pass about 60 seconds later.
                bool taskKilled = false;
                try
                {
                    // Scansione della taskList
                    for (int i = 0; i < _taskList.Length; i++)
                    {
                        // A running task whose WorkingCounter is still 0 since
                        // the last check is considered locked
                        OmniaWCMServiceCoreTask task = _taskList[i];
                        if (task != null)
                        {
                            // Example: pass N resets the counter to 0; if nothing raises it before
                            // pass N+1 and bRunning is true, the task is stopped and its slot
                            // emptied. A task that is not running is never killed here, whatever
                            // its counter.
                            if (task.WorkingCounter == 0 && task.bRunning)
                            {
                                task.Stop();
                                // Reported through the task's own Error method before its slot is
                                // emptied.
                                task.Error("Watchdog kills ME (because locked)");
                                _taskList[i] = null;
                                taskKilled = true;
                            }
                            else
                            {
                                // reset working status
                                task.WorkingCounter = 0;
                            }
                        }
                    }
                    // istantiate missing (or being restarted) tasks
                    if (!taskKilled)
                    {
                        // Task WebServer istantiation
                        if (taskWebServer == null)
                        {
                            // Each task is created in its own try block so one failure does not
                            // block the others. Creation order is web server, web sockets, WCM,
                            // messaging, which differs from the slot order.
                            try
                            {
                                // The slot is filled before Start runs, so a task whose Start
                                // throws stays in its slot and is not recreated by this branch. A
                                // task that is created but not enabled also stays in its slot
                                // unstarted.
                                taskWebServer = new TaskWebServer(this);
                                if (taskWebServer.IsEnabled(true))
                                    taskWebServer.Start();
                            }
                            catch (Exception ex)
                            { Logger.Instance.Error("taskWebServer startup", ex); }
                        }

                        // Task WebSocket istantiation
                        if (taskWebSockets == null)
                        {
                            try
                            {
                                taskWebSockets = new TaskWebSockets(this);
                                if (taskWebSockets.IsEnabled(true))
                                    taskWebSockets.Start();
                            }
                            catch (Exception ex)
                            { Logger.Instance.Error("taskWebSocket startup", ex); }
                        }

                        // Task WCM (WayCareManager) istantiation
                        if (taskWCM == null)
                        {
                            try
                            {
                                taskWCM = new TaskWCM(this);
                                if (taskWCM.IsEnabled(true))
                                    taskWCM.Start();
                            }
                            catch (Exception ex)
                            { Logger.Instance.Error("taskWCM startup", ex); }
                        }

                        // Task Messaging istantiation
                        if (taskMessaging == null)
                        {
                            try
                            {
                                taskMessaging = new TaskMessaging(this);
                                if (taskMessaging.IsEnabled(true))
                                    taskMessaging.Start();
                            }
                            catch (Exception ex)
                            { Logger.Instance.Error("taskMessaging startup", ex); }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Keeps the loop alive through any failure in a pass, such as the array being
                    // null after a stop; the sleep below still runs.
                    Logger.Instance.Error("Watchdog", ex);
                }
                // sleep 60 seconds
                Thread.Sleep(60000);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here; the tasks and the watchdog are
            // released by ServiceStop.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Initialize designer components
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = ServiceInfo.ServiceName;
        }
    }
}
