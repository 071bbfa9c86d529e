namespace Intel.DAL.MasterFrame
{
    using Intel.Composite.Interface;
    using System;

    /// <summary>
    /// What a client reaches of the server: its events, services, alive messages and tear-down.
    /// </summary>
    public interface IMasterFrameServer
    {
        IEventBroker EventBroker { get; }
        IServiceRegistry ServiceRegistry { get; }
        int HeartBeatPeriod { get; }
        void KeepAlive(string id, bool clientUnderDebug);
        string ServerId { get; }
        int ServerPid { get; }
        string ServerProcName { get; }
        void Quit();
    }

    /// <summary>
    /// The remoting lifetime policy of the server and of the objects it hands out.
    /// </summary>
    public interface ILifetimeManagement
    {
        TimeSpan LeaseTime { get; }
        bool EnableRemotingLifetimeAutomation { get; }
        int PostponeRemotingSponsorRegistrationBy { get; }
        object InitializeLifetimeService();
    }

    public interface IAssemblyResolutionHelper
    {
        string GetAssemblyPathOnServer(string assemblyName);
    }

    public interface IReadMasterFrameConfig
    {
        string ReadAppSettings(string key);
    }
}
