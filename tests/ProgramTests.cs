/*
 * Starts MasterFrame.exe under mono as a child process with a freshly written config, then reaches
 * it over a .NET remoting TCP endpoint. The test checks the server's process id, its appSettings
 * and its event broker, then asks it to quit and expects a clean exit with its server id in the
 * captured output.
 */
namespace Intel.DAL.MasterFrame.Tests
{
    using Intel.Composite.Interface;
    using Intel.DAL.MasterFrame.Utils;
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    public class ProgramTests
    {
        [Fact]
        public async Task TheProgramServesTheServerOverTcpAndExitsOnQuit()
        {
            TestSupport.WriteConfig("<modules />", "KeepAliveInSeconds", "60");
            ProcessStartInfo start = new ProcessStartInfo("mono", "MasterFrame.exe");
            start.WorkingDirectory = MfConfigurationManager.MasterFrameRegisteredLocation;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // Reading starts before polling so the redirected pipe keeps draining; it is
                // awaited only after exit.
                var output = process.StandardOutput.ReadToEndAsync();
                IMasterFrameServer server = (IMasterFrameServer)Activator.GetObject(typeof(IMasterFrameServer), "tcp://127.0.0.1:8085/MasterFrameServer.rem");
                string serverId = null;
                // The filter allows 100 failures at 200 ms each, about 20 seconds, while the
                // process runs; after that the exception propagates and fails the test.
                for (int attempt = 0; serverId == null; attempt++)
                {
                    try
                    {
                        serverId = server.ServerId;
                    }
                    catch (Exception) when (attempt < 100 && !process.HasExited)
                    {
                        Thread.Sleep(200);
                    }
                }

                server.KeepAlive("ProgramTests", false);
                Assert.Equal(process.Id, server.ServerPid);
                // Matches the value written to the config before the start.
                Assert.Equal("60", ((IReadMasterFrameConfig)server).ReadAppSettings("KeepAliveInSeconds"));
                Assert.NotNull(server.ServiceRegistry.GetService<IEventBroker>());
                server.Quit();

                Assert.True(process.WaitForExit(10000));
                Assert.Equal(0, process.ExitCode);
                Assert.Contains(serverId, await output);
            }
        }
    }
}
