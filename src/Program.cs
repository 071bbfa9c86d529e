/*
 * Configures logging and remoting, publishes one MasterFrameServer at MasterFrameServer.rem, and
 * blocks until the named quit semaphore is released; it then signals graceful tear-off and
 * disconnects the server.
 */
namespace Intel.DAL.MasterFrame.Impl
{
    using log4net;
    using log4net.Config;
    using System;
    using System.Runtime.Remoting;
    using System.Threading;

    /// <summary>
    /// Hosts a MasterFrameServer and serves it over remoting, as configured in MasterFrame.exe.config,
    /// until the server releases "MasterFrame.Quit".
    /// </summary>
    static class Program
    {
        const string ServerUri = "MasterFrameServer.rem";

        static int Main()
        {
            XmlConfigurator.Configure();
            XmlConfigurator.Configure(LogManager.CreateRepository("PublicLogging"));
            RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);

            using (Semaphore quit = new Semaphore(1, 1, "MasterFrame.Quit"))
            {
                // Takes the semaphore's only count, so the second wait blocks until another party
                // releases it.
                quit.WaitOne();
                MasterFrameServer server = new MasterFrameServer();
                RemotingServices.Marshal(server, ServerUri);

                quit.WaitOne();
                using (EventWaitHandle tearOff = new EventWaitHandle(false, EventResetMode.AutoReset, "MasterFrame.Wait.For.Graceful.TearOff"))
                {
                    // Setting this event is what a waiting Quit() needs before it can return.
                    tearOff.Set();
                }
                RemotingServices.Disconnect(server);
            }
            return 0;
        }
    }
}
