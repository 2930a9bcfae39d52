using System;
using System.Collections;
using System.ServiceProcess;


namespace OmniaWCMService
{
    // -------------------------------------------------------------------------
    // CLASS OmniaService
    //
    // CATEGORY: class
    // -------------------------------------------------------------------------
    public class OmniaService : ServiceBase
    {
        protected OmniaService[] KnownServices;
        /// <summary>
        /// Filled only while TerminalOutputEnabled is true, and emptied by GetOutputAndFlush.
        /// </summary>
        private ArrayList terminalOutput = new ArrayList();
        private Boolean terminalOutputEnabled;
        /// <summary>
        /// Stays null until OnStart succeeds. It is set only after StartService returns, so a
        /// failed start keeps the previous value.
        /// </summary>
        private DateTime? lastStartTime;

        /// <summary>
        /// Stores the array reference as given; FindKnownService searches it.
        /// </summary>
        public void SetKnownServices(OmniaService[] KnownServices)
        {
            this.KnownServices = KnownServices;
        }

        public OmniaService[] GetKnownServices
        {
            get
            {
                return KnownServices;
            }
        }

        /// <summary>
        /// Returns the first service whose runtime type matches exactly, so subclasses do not
        /// match. Throws NullReferenceException if SetKnownServices was never called.
        /// </summary>
        public OmniaService FindKnownService(Type type)
        {
            foreach (OmniaService service in KnownServices)
                if (service.GetType().Equals(type))
                    return service;

            return null;
        }

        public bool TerminalOutputEnabled
        {
            set
            {
                terminalOutputEnabled = value;
            }

            get
            {
                return terminalOutputEnabled;
            }
        }

        protected void SendToTerminal(string output)
        {
            if (TerminalOutputEnabled)
                terminalOutput.Add(output);
        }

        ///<summary>
        /// Constructor
        ///</summary>
        public OmniaService()
        {

        }

        public ArrayList GetOutputAndFlush()
        {
            // Cloned before clearing, so the caller keeps the lines while new output starts in an
            // empty list.
            ArrayList result = (ArrayList)terminalOutput.Clone();
            terminalOutput.Clear();
            return result;
        }

        ///<summary>
        /// Return service mnemonic code
        ///</summary>
        public string StrongNameDefinition
        {
            get
            {
                // Example: "Omnia WCM Service" becomes "wcmservice".
                return ServiceName.Replace("Omnia", "").Replace(" ", "").ToLower();
            }
        }

        ///<summary>
        /// Return its service status
        ///</summary>
        public ServiceControllerStatus Status
        {
            get
            {
                // Queries the service control manager on every read. A name that is not installed
                // throws InvalidOperationException.
                using (ServiceController sc = new ServiceController(this.ServiceName))
                    return sc.Status;
            }
        }

        ///<summary>
        /// shared actions by new task and restart task
        ///</summary>
        protected void Init()
        {
            Logger.Instance.Info(ServiceName + ": init...");
        }

        ///<summary>
        /// Start action
        ///</summary>
        public void EmulateStart()
        {

        }

        ///<summary>
        /// Stop action
        ///</summary>
        public void EmulateStop()
        {

        }

        ///<summary>
        /// Start action
        ///</summary>
        protected virtual void StartService()
        {

        }

        ///<summary>
        /// Stop action
        ///</summary>
        protected virtual void StopService()
        {

        }

        public DateTime? LastStartTime
        {
            get
            {
                return lastStartTime;
            }
        }
        #region OnStart/OnStop
        ///<summary>
        ///<para>Manages the OnStart event, when the service is started by Windows.</para>
        ///</summary>
        ///<param name="args"></param>
        protected override void OnStart(string[] args)
        {
            try
            {
                // Exceptions are logged and thrown on, so Windows sees the start fail when
                // StartService throws.
                Init();
                Logger.Instance.Info(this.ServiceName + "starting...");
                StartService();
                Logger.Instance.Info(this.ServiceName + "started...");
                lastStartTime = DateTime.Now;
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(this.ServiceName + ": unable to start!!", exc);
                throw;
            }
        }

        ///<summary>
        ///<para>Manages the OnStop event, when the service is stopped by Windows.</para>
        ///</summary>
        protected override void OnStop()
        {
            try
            {
                Logger.Instance.Info(this.ServiceName + ": stopping...");

                // stop service
                StopService();

                Logger.Instance.Info(this.ServiceName + ": stopped...");
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(this.ServiceName + ": unable to stop!", exc);
            }
        }
        #endregion

        ///<summary>
        // Return service card infos
        ///</summary>
        public virtual string GetServiceCard()
        {
            ServiceControllerStatus st = Status;
            string ServiceCard = this.ServiceName + " status " + st.ToString();
            return ServiceCard;
        }
    }
}
