using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

using static OmniaWCMService.Logger;

namespace OmniaWCMService
{
    /// <summary>
    /// Generic WCM service Task sample 
    /// </summary>
    public class OmniaWCMServiceCoreTask
    {
        /// <summary>
        /// Max events queue length
        /// </summary>
        private int _maxQueueLength = 1000;

        /// <summary>
        /// Max logs queue length
        /// </summary>
        private int _maxLogLength = 50;

        /// <summary>
        /// Sleep time before the task wakes again
        /// </summary>
        private int _sleepThreshold = 50;

        /// <summary>
        /// Stopwatch ( for the sleep time )
        /// </summary>
        protected Stopwatch _stopwatch = new Stopwatch();

        /// <summary>
        /// Info counter
        /// </summary>
        private uint _infoCounter = 0u;

        /// <summary>
        /// Warning counter
        /// </summary>
        private uint _warningCounter = 0u;

        /// <summary>
        /// Error counter
        /// </summary>
        private uint _errorCounter = 0u;

        /// <summary>
        /// Fatal counter
        /// </summary>
        private uint _fatalCounter = 0u;

        /// <summary>
        /// Working counter
        /// </summary>
        public uint WorkingCounter = 0u;

        /// <summary>
        /// Mail box
        /// </summary>
        protected Queue<OmniaMsgHeader> _mailbox = null;

        /// <summary>
        /// Lock for mailbox
        /// </summary>
        protected Object mailLock = new Object();

        /// <summary>
        /// Current working folder
        /// </summary>
        private string m_strWorkingFolder = null;

        /// <summary>
        /// Mail counter
        /// </summary>
        protected uint _MailCounter = 0u;

        /// <summary>
        /// Task's log ( the last events )
        /// </summary>
        private FixedSizedQueue<OmniaEvent> _logs = null;

        ///<summary>
        /// Omnia Server Container
        ///</summary>
        protected OmniaWCMService _father = null;

        /// <summary>
        /// The primary thread
        /// </summary>
        private Thread m_mainThread = null;

        /// <summary>
        /// True if the thread is running ( main, primary thread )
        /// </summary>
        public bool bRunning = false;

        /// <summary>
        /// True if the thread has been stopped
        /// </summary>
        private bool m_bStopped = false;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="queueLength">Max queue length</param>
        /// <param name="logLength">Max log length</param>
        public OmniaWCMServiceCoreTask(OmniaWCMService service, int queueLength = 0, int logLength = 0, int sleepThreshold = 0)
        {
            // Zero or negative arguments keep the defaults: 1000 queued messages, 50 log entries,
            // 50 ms sleep. The mailbox is created only in Start.
            _father = service;

            // set max queue length
            if (queueLength > 0)
                _maxQueueLength = queueLength;

            // set max log queue length
            if (logLength > 0)
                _maxLogLength = logLength;

            // set sleep threshold
            if (sleepThreshold > 0)
                _sleepThreshold = sleepThreshold;

            // setup ( and init ) log
            _logs = new FixedSizedQueue<OmniaEvent>() { Limit = _maxLogLength };
        }

        /// <summary>
        /// Update mail counter (receive count)
        /// </summary>
        private void UpdateMailCounter()
        {
            // Wraps to 0 after uint.MaxValue instead of overflowing. Called only under mailLock.
            if (_MailCounter == uint.MaxValue)
                _MailCounter = 0u;
            else
                _MailCounter++;
        }

        /// <summary>
        /// Get working folder
        /// </summary>
        public string GetWorkingFolder()
        {
            // Cached on first call. It is the entry executable's directory with a trailing
            // separator, so callers append bare file names.
            if (m_strWorkingFolder == null)
                m_strWorkingFolder = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + System.IO.Path.DirectorySeparatorChar;
            return m_strWorkingFolder;
        }

        /// <summary>
        /// Is enabled (read from windows registry)
        /// </summary>
        /// <param name="defaultValue">Default value</param>
        /// <returns>(<see cref="bool"/>)Value</returns>
        public bool IsEnabled(bool defaultValue)
        {
            // The flag is looked up by TaskName, so renaming a task loses its stored value.
            string SubKey = "Tasks\\" + TaskName;

            object isEnable = WindowsRegistry.Instance.GetKey(SubKey, "Enabled");

            // Only a stored 1 means enabled. When no value exists, the default is written so later
            // reads return it. A non-int value throws InvalidCastException.
            if (isEnable != null)   // read from registry
                defaultValue = (int)isEnable == 1;
            else                    // or write to registry
                WindowsRegistry.Instance.WriteKey(SubKey, "Enabled", defaultValue ? 1 : 0);

            return defaultValue;
        }

        /// <summary>
        /// Add event in mailbox
        /// </summary>
        /// <returns>True for success <see cref="bool"/></returns>
        public bool AppendToInbox(OmniaWCMServiceCoreTask task, OmniaMsgHeader o)
        {
            // Returns false only for a null task or an exception. A full mailbox still returns
            // true, because the overload logs and drops without throwing.
            bool sent = false;

            if (task != null)
            {
                try
                {
                    task.AppendToInbox(o);
                    sent = true;
                }
                catch (Exception ex)
                {
                    // Logged on the target task, so its error counter and event log record the
                    // failure.
                    task.Error("mailbox exception", ex);
                }
            }

            return sent;
        }

        /// <summary>
        /// Add job into mailbox
        /// </summary>
        /// <param name="o">Job</param>
        public void AppendToInbox(OmniaMsgHeader o)
        {
            // The lock guards the queue against ReadInbox on the worker thread. Start must have
            // created _mailbox first; before that it is null.
            lock (mailLock)
            {
                // At the limit the new message is dropped, not the oldest, and it is not counted
                // in MailReceived.
                if (_mailbox.Count >= _maxQueueLength)
                {
                    Error("mailbox full");
                    return;
                }

                _mailbox.Enqueue(o);
                UpdateMailCounter();
            }
        }

        /// <summary>
        /// Get the first events to process for work cycle
        /// </summary>
        protected OmniaMsgHeader ReadInbox()
        {
            // Returns null when the mailbox is empty, which ends the caller's drain loop.
            OmniaMsgHeader job = null;
            lock (mailLock)
            {
                if (_mailbox.Count > 0)
                    job = _mailbox.Dequeue();
            }

            return job;
        }

        /// <summary>
        /// On start after mailbox has been setup
        /// </summary>
        protected virtual void OnStart()
        {
        }

        /// <summary>
        /// Start the task
        /// </summary>
        public void Start()
        {
            try
            {
                // We should reset counters here
                if (m_bStopped)
                {
                    m_bStopped = false;
                    // clear the counters
                    _infoCounter = 0;
                    _warningCounter = 0;
                    _errorCounter = 0;
                    _fatalCounter = 0;
                    _logs.Clear();
                }

                // Logged after the reset, so a restarted task shows this as its first event, and
                // InfoCounter becomes 1 when the logger accepts it.
                Info("started...");

                // if it is not running
                if (!bRunning)
                {
                    // a worker left from before Stop ends its last cycle first
                    m_mainThread?.Join();

                    // set true the running state
                    bRunning = true;

                    // create mail queue
                    if (_mailbox == null)
                        _mailbox = new Queue<OmniaMsgHeader>(_maxQueueLength);

                    // call OnStart
                    this.OnStart();

                    // main thread
                    m_mainThread = new Thread(this.Run);
                    // A repeated Start while running only logs. The mailbox survives Stop and
                    // Start, so queued messages are kept. OnStart runs before the thread starts,
                    // so Work sees its setup.
                    m_mainThread.Start();
                }
            }
            catch (Exception ex)
            {
                Error("error starting: ", ex);
            }
        }

        /// <summary>
        /// Run it / wait
        /// </summary>
        public void Run()
        {
            // Loops until Stop clears bRunning. A cycle shorter than _sleepThreshold then sleeps
            // the full threshold, not the remainder: with 50, a 10 ms cycle sleeps 50 ms, and a 60
            // ms cycle repeats at once.
            while (bRunning)
            {
                try
                {
                    _stopwatch.Start();

                    // Exceptions from Work are logged and the loop continues with the next cycle.
                    Work(); // do work

                    // Counted only when Work returns normally.
                    UpdateWorkingCounter();

                    _stopwatch.Stop();

                    // check the last iteration duration
                    if (_stopwatch.ElapsedMilliseconds < _sleepThreshold)
                    {
                        // then, let's wait
                        Thread.Sleep(_sleepThreshold);
                    }
                }
                catch (Exception ex)
                {
                    Error("unexpected exception", ex);
                }
                finally
                {
                    // Reset here so every cycle is timed from zero, even after an exception.
                    _stopwatch.Reset();
                }
            }
        }

        /// <summary>
        /// On stop before destroy mailbox
        /// </summary>
        protected virtual void OnStop()
        {
        }

        /// <summary>
        /// Stop the task
        /// </summary>
        public void Stop()
        {
            // false 
            bRunning = false;

            // die ( true )
            m_bStopped = true;

            // bRunning is already false, so the worker exits after its current cycle. Stop returns
            // without waiting for the thread.
            try
            {
                // call Stop
                this.OnStop();
            }
            catch (Exception)
            {
                // i don't care
                m_mainThread.Interrupt();
            }
            Info("stopped...");
        }

        /// <summary>
        /// Abstract job to work each time, a task must implement it
        /// </summary>
        virtual public void Work()
        {
        }

        /// <summary>
        /// The task's name
        /// </summary>
        virtual public string TaskName
        {
            get
            {
                // Default is the full type name; subclasses override it.
                return this.GetType().ToString();
            }
        }

        /// <summary>
        /// Number of unread mails
        /// </summary>
        public int MailUnread
        {
            get
            {
                // Reports 0 before the first Start, when no mailbox exists.
                if (_mailbox == null)
                    return 0;
                return _mailbox.Count;
            }
        }

        /// <summary>
        /// Number of readed/received mails
        /// </summary>
        public uint MailReceived
        {
            get
            {
                return _MailCounter;
            }
        }


        /// <summary>
        /// Info access
        /// </summary>
        public uint InfoCounter
        {
            get
            {
                return _infoCounter;
            }
        }

        /// <summary>
        /// Warning access
        /// </summary>
        public uint WarningCounter
        {
            get
            {
                return _warningCounter;
            }
        }

        /// <summary>
        /// Error access
        /// </summary>
        public uint ErrorCounter
        {
            get
            {
                return _errorCounter;
            }
        }

        /// <summary>
        /// Fatal access
        /// </summary>
        public uint FatalCounter
        {
            get
            {
                return _fatalCounter;
            }
        }

        /// <summary>
        /// Task's log
        /// </summary>
        public List<OmniaEvent> Events
        {
            get
            {
                // Returns a new list each call, separate from the live log.
                return this._logs.ToList();
            }
        }

        /// <summary>
        /// Log a debug message
        /// </summary>
        /// <param name="what">Message</param>
        public void Debug(string what, Exception ex = null, params object[] formatArguments)
        {
            // Events are kept only when the logger reports the message as logged; Debug has no
            // counter. Line breaks become </BR> in the stored text only. A message given format
            // arguments is a format string, so its literal braces must be doubled.
            if (Logger.Instance.Debug(TaskName + " - " + what, ex, formatArguments))
                _logs.Enqueue(new OmniaEvent(EventType.Debug, TaskName + " - " + Logger.Format(what.Replace(Environment.NewLine, "</BR>"), formatArguments)));
        }

        /// <summary>
        /// Log an info message
        /// </summary>
        /// <param name="what">Message</param>
        public void Info(string what, Exception ex = null, params object[] formatArguments)
        {
            if (Logger.Instance.Info(TaskName + " - " + what, ex, formatArguments))
            {
                // Counters count only messages the logger accepted. They are plain uint increments
                // and wrap to 0 after uint.MaxValue.
                _infoCounter++;
                _logs.Enqueue(new OmniaEvent(EventType.Info, TaskName + " - " + Logger.Format(what.Replace(Environment.NewLine, "</BR>"), formatArguments)));
            }
        }

        /// <summary>
        /// Log a warning message
        /// </summary>
        /// <param name="what">Message</param>
        public void Warning(string what, Exception ex = null, params object[] formatArguments)
        {
            if (Logger.Instance.Warning(TaskName + " - " + what, ex, formatArguments))
            {
                _warningCounter++;
                _logs.Enqueue(new OmniaEvent(EventType.Warning, TaskName +  " - " + Logger.Format(what.Replace(Environment.NewLine, "</BR>"), formatArguments)));
            }
        }

        /// <summary>
        /// Log an error message
        /// </summary>
        /// <param name="what">Message</param>
        public void Error(string what, Exception ex = null, params object[] formatArguments)
        {
            if (Logger.Instance.Error(TaskName + " - " + what, ex, formatArguments))
            {
                _errorCounter++;
                _logs.Enqueue(new OmniaEvent(EventType.Error, TaskName +  " - " + Logger.Format(what.Replace(Environment.NewLine, "</BR>"), formatArguments)));
            }
        }

        /// <summary>
        /// Log a fatal message
        /// </summary>
        /// <param name="what">Message</param>
        public void Fatal(string what, Exception ex = null, params object[] formatArguments)
        {
            if (Logger.Instance.Fatal(TaskName + " - " + what, ex, formatArguments))
            {
                _fatalCounter++;
                _logs.Enqueue(new OmniaEvent(EventType.Fatal, TaskName +  " - " + Logger.Format(what.Replace(Environment.NewLine, "</BR>"), formatArguments)));
            }
        }

        // AVAILABLE TO OVERWRITE, to add additional informations
        /// <summary>
        /// Returns the task's status
        /// </summary>
        virtual public string ConnectionsInfo
        {
            get
            {
                // Empty by default; TaskWCM overrides it to show the peer link state.
                return string.Empty;
            }
        }

        /// <summary>
        /// Additional infos getter access
        /// </summary>
        virtual public string AdditionalInfo
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Task running status access
        /// </summary>
        public string Status
        {
            get
            {
                // Started takes priority. Unknown appears only before any Start or Stop.
                if (bRunning)
                    return "Started";
                else if (m_bStopped)
                    return "Stopped";
                else return "Unknown";
            }
        }

        #region Enable, Disable, WriteKey

        /// <summary>
        /// Enable
        /// </summary>
        public void Enable()
        {
            // Writes value Enabled = 1 under HKLM SOFTWARE\<ServiceName>\<TaskName>; the running
            // state is not changed.
            this.WriteKey(this.TaskName, "Enabled", 1);
        }

        /// <summary>
        /// Disable
        /// </summary>
        public void Disable()
        {
            this.WriteKey(this.TaskName, "Enabled", 0);
        }

        /// <summary>
        /// Write value to registry
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        private void WriteKey(string section, string key, object value)
        {
            // CreateSubKey opens the key or creates it if it is missing, and it needs write access
            // to HKLM. With a null value, DeleteValue throws ArgumentException if the value does
            // not exist.
            using (RegistryKey sk = Registry.LocalMachine.CreateSubKey(String.Format("SOFTWARE\\{0}\\{1}", ServiceInfo.ServiceName, section)))
            {
                if (value == null)
                {
                    // delete the value
                    sk.DeleteValue(key);
                }
                else
                {
                    // then create or mod …
                    sk.SetValue(key, value);
                }
            }
        }

        #endregion
        /// <summary>
        /// Update working counter
        /// </summary>
        private void UpdateWorkingCounter()
        {
            // Wraps to 1, not 0, so a task that has completed at least one cycle never reports 0.
            if (WorkingCounter == uint.MaxValue)
                WorkingCounter = 1u;
            else
                WorkingCounter++;
        }
    }

}
