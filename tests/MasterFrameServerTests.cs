/*
 * Runs MasterFrameServer end to end: loading modules from directories, from a modules section or
 * from the ServiceDirectories setting, loading assemblies that appear later, keep-alive and quit
 * signalling over the same named semaphore and event that Program uses, configuration lookups,
 * lease sponsoring and locked root folders. Each test first writes the configuration it needs,
 * then builds a server. Tests that depend on statics a server sets only once run through
 * DomainProbe in an AppDomain that is unloaded afterwards.
 */
namespace Intel.DAL.MasterFrame.Tests
{
    using Intel.Composite.Interface;
    using Intel.DAL.Common.Utils;
    using Intel.DAL.MasterFrame.Impl;
    using Intel.DAL.MasterFrame.Utils;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Lifetime;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    public class MasterFrameServerTests
    {
        /// <summary>
        /// Null means the module never ran; the assertions expect an initialized module to leave
        /// the server's ServiceRegistry here.
        /// </summary>
        static object Initialized(string module)
        {
            return AppDomain.CurrentDomain.GetData(module);
        }

        [Fact]
        public void ModulesOfServiceDirectoriesAreInitializedAndServicesHandedOut()
        {
            string directory = TestSupport.NewDirectory();
            string module = TestSupport.Compile(directory, true);
            // The server must skip this non-assembly, while broken.dll in the next test fails
            // construction.
            File.WriteAllText(Path.Combine(directory, "log4net.dll"), "ignorable, not an assembly");
            TestSupport.WriteConfig();

            MasterFrameServer server = new MasterFrameServer(new List<string> { directory });

            Assert.Same(server.ServiceRegistry, Initialized(module));
            Assert.NotNull(server.EventBroker);
            Assert.Same(server.EventBroker, server.ServiceRegistry.GetService<IEventBroker>());
            Assert.Same(server, MasterFrame.MasterFrameServer);
        }

        [Fact]
        public void AFileThatIsNotAnAssemblyFailsConstruction()
        {
            string directory = TestSupport.NewDirectory();
            File.WriteAllText(Path.Combine(directory, "broken.dll"), "not an assembly");
            TestSupport.WriteConfig();

            // The catalog's ModularityException names the file; the server is expected to wrap it
            // in an ApplicationException.
            ApplicationException e = Assert.Throws<ApplicationException>(() => new MasterFrameServer(new List<string> { directory }));

            Assert.Contains("broken.dll", e.Message);
            Assert.Contains("ModularityException", e.InnerException.Message);
        }

        [Fact]
        public void AModulesSectionIsUsedInsteadOfTheDirectories()
        {
            string listedDirectory = TestSupport.NewDirectory();
            string listed = TestSupport.Compile(listedDirectory, true);
            string scannedDirectory = TestSupport.NewDirectory();
            string scanned = TestSupport.Compile(scannedDirectory, true);
            // The assemblyFile is rooted, so Path.Combine in ConfigurationModuleCatalog keeps it
            // unchanged and ignores the base directory.
            TestSupport.WriteConfig(string.Format("<modules><module assemblyFile='{0}' moduleType='Module' /></modules>", Path.Combine(listedDirectory, listed + ".dll")));

            new MasterFrameServer(new List<string> { scannedDirectory });

            Assert.NotNull(Initialized(listed));
            // A modules section replaces directory scanning instead of adding to it.
            Assert.Null(Initialized(scanned));
        }

        [Fact]
        public void ServiceDirectoriesSettingTakesRelativeAndRootedEntriesAndDropsMissingOnes()
        {
            string relativeName = "rel-" + Guid.NewGuid().ToString("N");
            // The relative entry lies under MasterFrame's own directory, where relative entries
            // are expected to resolve.
            string relative = TestSupport.Compile(Directory.CreateDirectory(Path.Combine(MfConfigurationManager.MasterFrameRegisteredLocation, relativeName)).FullName, true);
            string rootedDirectory = TestSupport.NewDirectory();
            string rooted = TestSupport.Compile(rootedDirectory, true);
            // Three semicolon-separated entries: relative, rooted, and one that does not exist,
            // which must be dropped without failing construction.
            TestSupport.WriteConfig("<modules />", "ServiceDirectories", relativeName + ";" + rootedDirectory + ";missing-" + relativeName);

            new MasterFrameServer();

            Assert.NotNull(Initialized(relative));
            Assert.NotNull(Initialized(rooted));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OnlyUnderMemProfilerAreAssembliesInspectedInTheServersOwnDomain(bool underMemProfiler)
        {
            string directory = TestSupport.NewDirectory();
            string module = TestSupport.Compile(directory, true);
            // An assembly with no module, whose presence afterwards shows in which domain
            // inspection ran.
            string plain = TestSupport.Compile(directory, false);
            TestSupport.WriteConfig();

            // The flag is static, so the finally block resets it for the tests that follow.
            MasterFrameServer.RunUnderMemProfiler = underMemProfiler;
            try
            {
                new MasterFrameServer(new List<string> { directory });
            }
            finally
            {
                MasterFrameServer.RunUnderMemProfiler = false;
            }

            Assert.NotNull(Initialized(module));
            // Without the flag, the plain assembly is loaded only in the temporary inspection
            // domain, which is then unloaded; with it, inspection loads the assembly here.
            Assert.Equal(underMemProfiler, AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == plain));
        }

        [Fact]
        public void AModuleCopiedIntoAWatchedDirectoryIsInitialized()
        {
            string directory = TestSupport.NewDirectory();
            TestSupport.WriteConfig();
            MasterFrameServer server = new MasterFrameServer(new List<string> { directory });

            string staging = TestSupport.NewDirectory();
            string module = TestSupport.Compile(staging, true);
            // The copy raises Created and Changed events; the catalog retries on each of them, so
            // a read that fails on a half-written file is attempted again.
            File.Copy(Path.Combine(staging, module + ".dll"), Path.Combine(directory, module + ".dll"));

            Stopwatch watch = Stopwatch.StartNew();
            // Watcher events arrive on another thread, so the test polls for up to ten seconds.
            while (Initialized(module) == null && watch.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(100);
            }
            Assert.Same(server.ServiceRegistry, Initialized(module));
        }

        [Fact]
        public void KeepAliveHoldsOffTheQuitSignalThatSilenceReleases()
        {
            // KeepAliveInSeconds 1 is expected to give a HeartBeatPeriod of 200 ms.
            TestSupport.WriteConfig("<modules />", "KeepAliveInSeconds", "1");
            bool created;
            using (Semaphore quit = new Semaphore(1, 1, "MasterFrame.Quit", out created))
            {
                quit.WaitOne();
                MasterFrameServer server = new MasterFrameServer(new List<string>());
                Assert.Equal(200, server.HeartBeatPeriod);

                // Ten calls 300 ms apart span about three seconds, and every gap is shorter than
                // the one-second keep-alive.
                for (int i = 0; i < 10; i++)
                {
                    server.KeepAlive("client", false);
                    Thread.Sleep(300);
                }
                // While calls continue, the semaphore stays taken; once they stop, the server must
                // release it within five seconds.
                Assert.False(quit.WaitOne(0));
                Assert.True(quit.WaitOne(5000));
            }
        }

        [Fact]
        public void ABadKeepAliveValueLeavesTheCheckOff()
        {
            TestSupport.WriteConfig("<modules />", "KeepAliveInSeconds", "-1");

            // A negative keep-alive is expected to switch the check off, which shows as a period
            // of 0.
            Assert.Equal(0, new MasterFrameServer(new List<string>()).HeartBeatPeriod);
        }

        [Fact]
        public async Task QuitReleasesTheQuitSignalAndReturnsOnGracefulTearOff()
        {
            TestSupport.WriteConfig();
            MasterFrameServer server = new MasterFrameServer(new List<string>());
            bool created;
            using (Semaphore quit = new Semaphore(1, 1, "MasterFrame.Quit", out created))
            using (EventWaitHandle tearOff = new EventWaitHandle(false, EventResetMode.AutoReset, "MasterFrame.Wait.For.Graceful.TearOff"))
            {
                quit.WaitOne();
                // Plays Program's part; the && skips Set if the wait times out.
                Task<bool> host = Task.Run(() => quit.WaitOne(5000) && tearOff.Set());
                Stopwatch watch = Stopwatch.StartNew();

                server.Quit();

                Assert.True(await host);
                // Quit returns because the event was set, not because TearDownDelayMs ran out.
                Assert.True(watch.ElapsedMilliseconds < MasterFrameStarter.TearDownDelayMs);
            }
        }

        [Fact]
        public void AssemblyPathsAndAppSettingsAreReadOnTheServer()
        {
            TestSupport.WriteConfig("<modules />", "Custom", "value");
            MasterFrameServer server = new MasterFrameServer(new List<string>());
            string assembly = typeof(MasterFrameServer).Assembly.FullName;

            // Lookup by full name gives the Location; an unknown name gives an empty string, and a
            // missing key gives null.
            Assert.Equal(typeof(MasterFrameServer).Assembly.Location, server.GetAssemblyPathOnServer(assembly));
            Assert.Equal(string.Empty, server.GetAssemblyPathOnServer("No.Such.Assembly"));
            Assert.Equal("value", server.ReadAppSettings("Custom"));
            Assert.Null(server.ReadAppSettings("Missing"));
        }

        [Theory]
        [InlineData("true", true)]
        [InlineData("false", false)]
        public void MarshaledObjectsOutliveAShortLeaseOnlyWithLifetimeAutomation(string automation, bool outlives)
        {
            // A fresh domain is needed because LifetimeServices settings can only be set before a
            // domain marshals its first object.
            InNewDomain(probe => Assert.Equal(outlives, probe.IsConnectedAfterThreeSeconds(automation)));
        }

        [Fact]
        public void RootFolderSettingsCannotChangeOnceLocked()
        {
            // MasterFrameServer's static constructor is expected to lock the root folders, so
            // changing them afterwards throws.
            RuntimeHelpers.RunClassConstructor(typeof(MasterFrameServer).TypeHandle);
            Assert.Throws<InvalidOperationException>(() => PathUtils.SetCompanyAndProductPaths("Other", "Product"));

            InNewDomain(probe =>
            {
                // The paths are already locked to Other\Product when the static constructor runs
                // in the probe domain, so its own setting throws, wrapped as the assertions
                // expect.
                ApplicationException e = Assert.Throws<ApplicationException>(() => probe.ConstructAfterAnotherProductLocked());
                Assert.Equal("Static constructor failed.", e.Message);
                Assert.IsType<InvalidOperationException>(e.InnerException);
            });
        }

        static void InNewDomain(Action<DomainProbe> test)
        {
            AppDomain domain = AppDomain.CreateDomain("MasterFrame test", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                test((DomainProbe)domain.CreateInstanceAndUnwrap(typeof(DomainProbe).Assembly.FullName, typeof(DomainProbe).FullName));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }

    /// <summary>Runs in an AppDomain of its own, for the statics that a server sets once.</summary>
    public class DomainProbe : MarshalByRefObject
    {
        public bool IsConnectedAfterThreeSeconds(string automation)
        {
            TestSupport.WriteConfig("<modules />", "EnableRemotingLifetimeAutomation", automation);
            // A one-second lease would expire during the three-second sleep unless it is
            // sponsored; RemoteObjectsMonitor would beat every 1 s / 4 = 250 ms.
            LifetimeServices.LeaseTime = TimeSpan.FromSeconds(1);
            LifetimeServices.RenewOnCallTime = TimeSpan.FromSeconds(1);
            LifetimeServices.LeaseManagerPollTime = TimeSpan.FromMilliseconds(100);
            new MasterFrameServer(new List<string>());

            DomainProbe marshaled = new DomainProbe();
            // Marshaling is what makes TrackingHandler, if the server registered it, report the
            // object for sponsoring.
            RemotingServices.Marshal(marshaled);
            Thread.Sleep(3000);
            // An expired lease disconnects the object, which then has no lease at all.
            ILease lease = (ILease)RemotingServices.GetLifetimeService(marshaled);
            return lease != null && lease.CurrentState == LeaseState.Active;
        }

        public void ConstructAfterAnotherProductLocked()
        {
            TestSupport.WriteConfig();
            // Locking before the server's static constructor runs makes that constructor fail.
            PathUtils.SetCompanyAndProductPaths("Other", "Product");
            PathUtils.LockRootFolderSettings();
            new MasterFrameServer(new List<string>());
        }
    }
}
