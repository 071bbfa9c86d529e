namespace Intel.DAL.MasterFrame.Impl
{
    using Intel.Composite.Interface;
    using Intel.Composite.Modularity;
    using Intel.DAL.Common.Utils;
    using Intel.DAL.MasterFrame.Utils;
    using log4net;
    using Microsoft.Practices.Unity;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.Remoting.Lifetime;
    using System.Runtime.Remoting.Services;
    using System.Text;
    using System.Threading;

    [ComVisible(true), Guid("a27b16d4-243f-4d89-9272-55bcb3b14a6b"), ClassInterface(ClassInterfaceType.AutoDual)]
    public class MasterFrameServer : MarshalByRefObject, IMasterFrameServer, ILifetimeManagement, IAssemblyResolutionHelper, IReadMasterFrameConfig
    {
        #region constructor and static constructor

        /// <summary>
        /// A failure here is stored, not thrown, so the type stays usable. Every instance
        /// constructor then throws with this exception as the inner one.
        /// </summary>
        static MasterFrameServer()
        {
            try
            {
                PathUtils.SetCompanyAndProductPaths("Intel", "DAL");
                PathUtils.LockRootFolderSettings();
            }
            catch (Exception e)
            {
                _constructorException = e;
            }
        }

        readonly ILog _logger = LogManager.GetLogger(typeof(MasterFrameServer));
        readonly ILog _generalDebugLogger = LogManager.GetLogger("PublicLogging", "GeneralDebug");

        /// <summary>
        /// Constructor used when MasterFrame is otherwise spawned inside the test process.
        /// </summary>
        public MasterFrameServer(List<string> serviceDirectories)
        {
            // check static constructor.
            if (_constructorException != null)
                throw new ApplicationException("Static constructor failed.", _constructorException);

            _serviceDirectories.AddRange(serviceDirectories);
            Initialize();
        }

        /// <summary>
        /// Should be called from appDomain.CreateInstanceAndUnwrap.  Assuming Unity section is configured in the app.config file it will load 
        /// modules from application folder designated by the ConfigurationModuleCatalog and return an IUnityContainer
        /// </summary>
        /// <remarks>This method overloads expect directory which contains .dll or .exe files to search for modules.</remarks>
        public MasterFrameServer()
        {
           // check static constructor.
            if (_constructorException != null)
                throw new ApplicationException("Static constructor failed.", _constructorException);

            // The assembly's own directory is always the first service directory, even when
            // ServiceDirectories is unset.
            var dirPath = Assembly.GetExecutingAssembly().Location;
            dirPath = Path.GetDirectoryName(dirPath);
            _serviceDirectories.Add(dirPath);

            string serviceDir = MfConfigurationManager.AppSettings["ServiceDirectories"];
            if (serviceDir != null)
            {
                // Entries are separated by ';'. Relative entries are resolved against the assembly
                // directory, and entries that do not exist are dropped without a log entry. An
                // empty entry between two ';' resolves to the assembly directory itself, so that
                // directory is added twice.
                foreach (string dir in serviceDir.Split(';'))
                {
                    string path;
                    if (Path.IsPathRooted(dir))
                    {
                        path = dir;
                    }
                    else
                    {
                        path = Path.Combine(dirPath, dir);
                    }

                    if (Directory.Exists(path))
                    {
                        _serviceDirectories.Add(path);
                    }
                }
            }
         
            Initialize();
        }

        void Initialize()
        {
            // A round-trip timestamp identifies this instance. The private setter only assigns
            // once, so it never changes afterwards.
            ServerId = DateTime.Now.ToString("o");
            _logger.InfoFormat("ServerId {0} was instanitated in hosting process pid={1}.", ServerId, ServerPid);
            try
            {
                _bootstrapper = new Bootstrapper(_serviceDirectories);
                // Must come before Run(), because Run() builds the module catalog that reads this
                // value.
                _bootstrapper.RunUnderMemProfiler = RunUnderMemProfiler;
                _bootstrapper.Run();
            }
            catch (ModularityException e)
            {
                _logger.Error(e.ToString());
                // For ModularityException the original object is not kept as the inner exception.
                // Only its text is wrapped, so callers get the full details as a string.
                throw new ApplicationException(e.Message, new ApplicationException(e.ToString()));
            }
            catch (Exception e)
            {
                _logger.Error(e.ToString());
                throw new ApplicationException(e.Message, e);
            }

            var keepAlive = MfConfigurationManager.AppSettings["KeepAliveInSeconds"];
            if (keepAlive != null)
            {
                // The value is in seconds. For example, 30 gives a timeout of 30000 ms and a
                // heartbeat period of 30000 / 5 = 6000 ms. A value of 0 disables the check. A
                // negative or non-numeric value is only logged, and the timeout stays 0, which
                // also disables the check.
                int timeout = 0;
                try
                {
                    timeout = Int32.Parse(keepAlive);
                    if (0 <= timeout)
                    {
                        _keepAliveTimeout = timeout * 1000;
                    }
                    else
                    {
                        throw new FormatException("Wrong Shutdown Delay; the value should be positive number in seconds or 0 for infinite.");
                    }
                }
                catch (Exception e)
                {
                    _logger.ErrorFormat("Bad value was supplied in the .config file for {0}: {1} ignored... {2}", "KeepAliveInSeconds", keepAlive, e.Message);
                }
            }

            //If _heartBeatPeriod is ZERO, 
            //then our Master-Frame client termination detection mechanism 
            //(the one based on checking for client-KeepAlive messages)
            //is disabled.
            //Master Frame shutdown should be done manually in this case.
            //example: test code includes using(MasterFrameStarter) -- MasterFrameStarter's dispose sends KeepAlive notifications.

            _heartBeatPeriod = _keepAliveTimeout / HeartBeatRatio;
            // The check is off when the timeout is under HeartBeatRatio ms, which covers 0. The
            // first check fires one full timeout after start-up and is not periodic; CheckAlive
            // re-arms it each time.
            if (_heartBeatPeriod != 0)
            {
                // _keepAliveTimeout is used only below:
                _checkAliveTimer = new Timer(CheckAlive, null, _keepAliveTimeout, Timeout.Infinite);
            }

            // We want HeartBeatPeriod to equal 1/4 of the BaseLifetime of RemotingSponsor. 
            // To get the BaseLifetime, we use the LifetimeServices class, which addresses the Lifetime group of policies.
            // LifetimeServices is used to establish the default lifetime policies of leases and their sponsors, and to manage the system called the lease manager.
            // All MarshaByRef object implements ILifeTimeManagement interface.
            // Interface ILifeTimeManagement is used to explicitly manage the lifetime policy of an instance of a remote class.
            // MasterFrame is Marshal By RefObject and hance implements ILifeTimeManagement interface.
            // Get LifetimeServices object, and initialize HeartbeatPeriod in this class...
            RemoteObjectsMonitor.CalculateAndSetMonitorPeriod();

            // Now initializing all other interal variables.
            var enableRemotingLifetimeAutomation = MfConfigurationManager.AppSettings["EnableRemotingLifetimeAutomation"];
            if (enableRemotingLifetimeAutomation != null)
            {
                // Any value whose upper-case form contains "FALSE" turns the automation off. Every
                // other value leaves it on.
                if (enableRemotingLifetimeAutomation.ToUpper().Contains("FALSE"))
                {
                    _enableRemotingLifetimeAutomation = false;
                }
            }

            var postponeRemotingSponsorRegistrationBy = MfConfigurationManager.AppSettings["PostponeRemotingSponsorRegistrationBy"];
            if (postponeRemotingSponsorRegistrationBy != null)
            {
                try
                {
                    // The default of 200 is kept when parsing fails. No range check is made.
                    _postponeRemotingSponsorRegistrationBy = Int32.Parse(postponeRemotingSponsorRegistrationBy);
                }
                catch (Exception)
                {
                    _logger.ErrorFormat("Bad value was supplied in the .config file for {0}: {1} ignored...", "PostponeRemotingSponsorRegistrationBy", postponeRemotingSponsorRegistrationBy);
                }
            }

            // we monitor remoting object activity based on .NET remoting lifetime (=client inactivity) notification 
            // and reinsert the corresponding client if evicted.
            if (_enableRemotingLifetimeAutomation)
            {
                var leaseTime = LifetimeServices.LeaseTime;
                // A lease time of zero means leases never expire, so tracking and sponsor
                // registration are skipped.
                if (leaseTime.Ticks != 0 )
                {
                    try
                    {
                        TrackingServices.RegisterTrackingHandler(TrackingHandler.CreateTrackingHandler());
                        RemoteObjectsMonitor.SetParameters(_postponeRemotingSponsorRegistrationBy, leaseTime, _logger);
                    }
                    catch (System.Runtime.Remoting.RemotingException)
                    {
                        _logger.ErrorFormat("Encountered an exception due to System.Runtime.Remoting.RemotingException");
                    }
                }
            }

            // Assigned last, so the static reference only points to an instance that finished
            // initializing. The last instance created replaces any earlier one.
            MasterFrame.MasterFrameServer = this;  // Assign this MasterFrame server instance to a static MasterFrame;
        }
        #endregion constructor and static constructor

        #region events
        public IEventBroker EventBroker
        {
            get
            {
                // Resolved lazily, on first access, through ServiceRegistry. The check is not
                // locked, so concurrent first calls may each resolve.
                if (null == _eventBroker)
                {
                    _eventBroker = ServiceRegistry.GetService<IEventBroker>();
                }
                return _eventBroker;
            }
        }
        #endregion events

        #region services

        public IServiceRegistry ServiceRegistry
        {
            get {
                if (null == _serviceRegistry) {
                    // Valid only after Initialize has run the bootstrapper, because the container
                    // comes from it.
                    _serviceRegistry = _bootstrapper.Container.Resolve<IServiceRegistry>();
                }
                return _serviceRegistry;
            }
        }

    #endregion services

        #region AliveMessages

        /// <summary>
        /// If remoting is configured by dynamic methods (programmatically) vs IIS,
        /// MasterStarter application can call MasterFrameServer object $(which is CABLoaded)$ 
        /// periodically with "I am alive" notification.
        /// </summary>
        public int HeartBeatPeriod { get { return _heartBeatPeriod; } }

        public void KeepAlive(string id, bool clientUnderDebug)
        {
            // Set before the lock. A CheckAlive running concurrently may see the flag while the id
            // is not yet recorded for this cycle.
            _keepAlive = true;
            // Only one thread can execute this section at a time. Other threads are
            // blocked until this thread exits.
            lock (_lockingObjectForClientIds)
            {
                // Ids with this prefix keep the server alive but are not tracked as clients, so
                // they never appear in the new or disconnected logs.
                if (!id.StartsWith("MasterFrameStarter.GetMasterframeServer"))
                {
                    _currentClientIds.Add(id);
                }
            }

            _logger.Debug(string.Format("KeepAlive({0})",id));

            // A client under a debugger may pause for longer than the timeout. The shutdown check
            // is stopped for good, and it is not restarted by later calls.
            lock (_lockingObjectForTimer)
            {
                if (clientUnderDebug && _checkAliveTimer != null)
                {
                    _checkAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _checkAliveTimer.Dispose(); 
                    _checkAliveTimer = null;
                }
            }
        }

        /// <summary>
        /// if remoting is configured by dynamicMethod; So when testApp exits the host app might get the UnregisterChannel from the MasterStarter executable
        /// After get rid of all CAB dependencies, we will be able to host the MasterFrame purely by called Register methods
        /// In that case, LeaseTime can be replaced by CacheMax
        /// </summary>
        public TimeSpan LeaseTime { get { return LifetimeServices.LeaseTime; } }
        public bool EnableRemotingLifetimeAutomation { get { return _enableRemotingLifetimeAutomation; } }
        public int PostponeRemotingSponsorRegistrationBy { get { return _postponeRemotingSponsorRegistrationBy; } }

        public static bool RunUnderMemProfiler { get { return _runUnderMemProfiler; } set { _runUnderMemProfiler = value; } }

        /// <summary>
        /// ServerId is read multiple times from differenet clients.
        ///</summary>
        public string ServerId
        {
            get
            {
                // should return only one value.
                return _serverId;
            }
            private set
            {
                // Write-once: only the first assigned value is kept.
                if (_serverId == null)
                {
                    _serverId = value;
                }
            }
        }

        public int ServerPid { get { return Process.GetCurrentProcess().Id; } }
        public string ServerProcName { get { return Process.GetCurrentProcess().ProcessName; } }

        /// <summary>
        /// Timer callback. Each run either re-arms the one-shot timer and clears the flag, or shuts
        /// down when no KeepAlive arrived since the last run.
        /// </summary>
        void CheckAlive(object args)
        {
            // under debugger, we are too slow; So let's set timer to infinity and return immediately ...
            if (Debugger.IsAttached)
            {
                // Once a debugger is attached, the check is stopped for good and not restarted
                // when the debugger detaches.
                lock (_lockingObjectForTimer)
                {
                    if ((_checkAliveTimer != null) && Debugger.IsAttached)
                    {
                        _checkAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        _checkAliveTimer.Dispose();
                        _checkAliveTimer = null;
                    }
                }
            }
            else
            {
                if (_keepAlive)
                {
                    lock (_lockingObjectForTimer)
                    {
                        if (_checkAliveTimer != null)
                        {
                            // Re-arms before the client scan, so slow logging does not delay the next
                            // check.
                            _checkAliveTimer.Change(_keepAliveTimeout, Timeout.Infinite);
                        }
                    }

                    DiscoverNewAndDiconnectedClients();

                    _logger.Debug(string.Format("ServerId {0} Host pid={1}. CheckAlive() is OK", ServerId, ServerPid));

                    // Cleared last. A KeepAlive arriving after this point counts toward the next
                    // cycle.
                    _keepAlive = false;
                }
                // else: _keepAlive == false : Means we did not hear from testApp, so just kill the host app ...
                else
                {
                    // if remoting is configured by dynamicMethod; So when testApp exits the host app 
                    // might get the UnregisterChannel from the MasterStarter.exe
                    // After get rid of all CAB dependencies, we will be able to host the MasterFrame purely by called Register methods 
                    // In that case, LeaseTime can be replaced by CacheMax
                    var s = string.Format("ServerId {0} Host pid={1}.CheckAlive(): no clients. Shutting down...", ServerId, ServerPid);
                    _logger.Warn(s);    //use WARN for MT.
                    _generalDebugLogger.Warn(s);

                    ShutdownHostApplication();
                }
            }
        }

        /// <summary>
        /// This method discovers new clients and disconnected clients.
        /// 
        /// </summary>
        /// <remarks>
        /// We assume that the client ids would be unquie for each client connection.
        /// </remarks>
        private void DiscoverNewAndDiconnectedClients()
        {
            HashSet<string> newConnectedClientIds = new HashSet<string>();
            HashSet<string> disConnectedClientIds = new HashSet<string>();

            lock (_lockingObjectForClientIds)
            {
                // Changes are reported only when one set strictly contains the other. If clients
                // join and leave in the same cycle, neither set is a proper superset, so nothing
                // is logged for that cycle.
                if (_currentClientIds.IsProperSupersetOf(_previousClientIds))
                {
                    newConnectedClientIds.UnionWith(_currentClientIds);
                    newConnectedClientIds.ExceptWith(_previousClientIds);
                }

                if (_previousClientIds.IsProperSupersetOf(_currentClientIds))
                {
                    disConnectedClientIds.UnionWith(_previousClientIds);
                    disConnectedClientIds.ExceptWith(_currentClientIds);
                }

                // Swapping reuses both sets without new allocations. The cleared set becomes the
                // current set and collects ids for the next cycle.
                _previousClientIds.Clear();                 //clean previous
                HashSet<string> temp = _previousClientIds;  //swap
                _previousClientIds = _currentClientIds;
                _currentClientIds = temp;
            }

            StringBuilder s = new StringBuilder(512);
            foreach (var item in newConnectedClientIds)
            {
                s.AppendLine(string.Format("New client was added to MasterFrame: {0}.", item));
            }
            if (s.Length > 0)
            {
                _logger.Info(s.ToString());
                _generalDebugLogger.Info(s.ToString());
            }

            // Empties the builder for reuse so the two messages stay separate.
            s.Length = 0;
            foreach (var item in disConnectedClientIds)
            {
                s.AppendLine(string.Format("Client {0} was disconnected from MasterFrame.", item));
            }
            if (s.Length > 0)
            {
                _logger.Info(s);
                _generalDebugLogger.Info(s);
            }
        }

        #endregion AliveMessages

        #region NotificationDuringTearOff
        void _SendQuitSignal()
        {
            bool bCreated = false;

            _logger.Debug("_SendQuitSignal(): Obtaining quit signal...");
            try
            {
                // A named system semaphore with an initial count of 1 and a maximum of 1. Release
                // is called only when the semaphore already exists, which means another process
                // created it and waits on it. Releasing past the maximum throws
                // SemaphoreFullException.
                using (Semaphore semMasterFrameQuit = new Semaphore(1, 1, "MasterFrame.Quit", out bCreated))    
                {
                    _logger.DebugFormat("_SendQuitSignal(): obtained quit signal.  Was created: {0}", bCreated);
                    if (!bCreated)
                    {
                        _logger.InfoFormat("_SendQuitSignal(): ServerId {0}.  Releasing MasterFrame.Quit signal.", ServerId);
                        // MasterFrame server is being hosted a shared process
                        // Notify waiting client that we are shutting down.
                        semMasterFrameQuit.Release();
                    }
                }
            }
            catch (SemaphoreFullException sfe)
            {
                _logger.WarnFormat("_SendQuitSignal(): Warning!  SemaphoreFullException caught while obtaining or sending quit signal.");
                _logger.WarnFormat("_SendQuitSignal(): This can happen if all semaphores are forced to release from outside MasterFrame");
                _logger.WarnFormat("_SendQuitSignal(): (for example, mstest.exe releases all semaphores before exiting).");
                _logger.Warn(sfe.Message);
            }
        }

        public void Quit()
        {
            _logger.Debug("Quit() in");

            bool bCreated = false;
            // Auto-reset, so a single Set wakes exactly one waiter. The wait is bounded by
            // TearDownDelayMs, and Quit returns whether or not the signal arrives.
            using (EventWaitHandle ewhWaitForGracefulShutdown = new EventWaitHandle(false, EventResetMode.AutoReset, "MasterFrame.Wait.For.Graceful.TearOff", out bCreated))
            {
                _logger.DebugFormat("Quit(): Obtained graceful shutdown signal.  Was created: {0}", bCreated);
                
                // Must come after the wait handle exists, so a signal sent in response is not
                // missed.
                _SendQuitSignal();

                _logger.Debug("Quit(): Waiting for graceful shutdown to complete.");
                if (ewhWaitForGracefulShutdown.WaitOne(MasterFrameStarter.TearDownDelayMs))
                {
                    //after successful TearDown() semaphore if created here.
                    _logger.InfoFormat("Quit MasterFrame.Quit.Release was received.");
                }
            }

            _logger.Debug("Quit() out");
        }

        void ShutdownHostApplication()
        {
            lock (_lockingObjectForTimer)
            {
                // Stops the timer first, so no callback re-enters while shutdown decides.
                if (_checkAliveTimer != null)
                {
                    _checkAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }

                // If a KeepAlive arrived meanwhile, shutdown is abandoned and the timer is re-armed
                // instead.
                if (_keepAlive && _checkAliveTimer != null)
                {
                    _checkAliveTimer.Change(_keepAliveTimeout, Timeout.Infinite);
                }
                else
                {
                    if (_checkAliveTimer != null)
                    {
                        _checkAliveTimer.Dispose();
                        _checkAliveTimer = null;
                    }

                    _SendQuitSignal();
                }
            }
        }

        #endregion NotificationDuringTearOff

        #region ILifetimeManagement overide
        /// <summary>
        /// Returning null gives an infinite lease. The object is never collected by the remoting
        /// lease manager, so its lifetime is governed by the keep-alive check instead.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Returns the location of a loaded assembly whose full name matches exactly, with an
        /// ordinal comparison. Otherwise it loads the assembly and returns that location. It
        /// returns an empty string on failure or on reentrant calls.
        /// </summary>
        public string GetAssemblyPathOnServer(string assemblyName)
        {
            string returnPath = string.Empty;
            if (!_resolvingAssembly) // because AppDomain.CurrentDomain.Load(assemblyName) might recursively call to AssemblyResolve to resolve again; otherwise stackoverflow
            {
                _resolvingAssembly = true;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (string.Compare(a.GetName().FullName, assemblyName) == 0)
                    {
                        returnPath = a.Location;
                        break;
                    }
                }

                try
                {
                    if (string.IsNullOrEmpty(returnPath))
                    {
                        returnPath = AppDomain.CurrentDomain.Load(assemblyName).Location;
                    }
                }
                catch
                {
                    _resolvingAssembly = false;
                }
                _resolvingAssembly = false;
            }
            return returnPath;
        }
        #endregion

        #region IReadMasterFrameConfig
        public string ReadAppSettings(string key)
        {
            return MfConfigurationManager.AppSettings[key];
        }
        #endregion IReadMasterFrameConfig

        #region private members
        static Exception _constructorException;

        /// <summary>
        /// ServerId is read multiple times from differenet clients.
        /// </summary>
        string _serverId;

        /// <summary>
        /// init variables here as there are possibly multiple instances of the MasterFrame
        /// </summary>       
        Bootstrapper _bootstrapper;

        IEventBroker _eventBroker;
        IServiceRegistry _serviceRegistry;
        int _keepAliveTimeout;
        /// <summary>
        /// The heartbeat period is the keep-alive timeout divided by this value.
        /// </summary>
        const int HeartBeatRatio = 5;
        int _heartBeatPeriod;
        Timer _checkAliveTimer;

        /// <summary>
        /// Starts true, so the first check passes even when no client has called yet.
        /// </summary>
        bool _keepAlive = true;

        // Cross-thread access variables:                        
        // Member fields that will be accessed from more than one thread in virtually all cases need to be "synchronized" -- 
        // "the methods that access them should declare the synchronized keyword, and the accessor and mutator methods should be synchronized as well.";
        // We protect variable using the SAME object lockingObject to achieve synchronization.

        // cross-thread access _enableRemotingLifetimeAutomation is not changed once Initialize() has completed.
        // This is achieved by follwing: this variable is initlized in Initializel()'s ctor, 
        // SetParameters() is called from the ctor;
        // And value cannot be changed at TrackingHandler or LifetimeServices level.
        bool _enableRemotingLifetimeAutomation = true;
        int _postponeRemotingSponsorRegistrationBy = 200;
        static bool _runUnderMemProfiler;

        bool _resolvingAssembly = false;

        /// <summary>
        /// Cross-thread access variables
        /// </summary>
        List<string> _serviceDirectories = new List<string>();  // Sets if the MasterFrame class is instanitated (.ctor,Initialize()). Read access only afterwards.

        /// <summary>
        /// Cross-thread access variables protected by "lock(_lockingObjectForClientIds)..."
        /// These two variables in aggregate contain all clients that are connected to the Master Frame server.
        /// "_currentClientIds" contains client ids that are known to be connected to the Master Frame server.
        /// "_previousClientIds" contains Ids of connected client of a CheckAlive() cycle before the current one.
        /// </summary>
        HashSet<string> _currentClientIds = new HashSet<string>();
        HashSet<string> _previousClientIds = new HashSet<string>();

        /// <summary>
        /// Synchronization object. Use this instead of (this) Impl object to avoid cross-object deadlocks and improve granularity.
        /// </summary>
        Object _lockingObjectForClientIds = new Object(); // each instance of a class has this object .. yet other could be created/initlized (ctor) at another time.

        /// <summary>
        /// Guards _checkAliveTimer, which the timer callback and KeepAlive both stop, re-arm and dispose.
        /// </summary>
        Object _lockingObjectForTimer = new Object();
        #endregion private members
    } //class
} //namespace
