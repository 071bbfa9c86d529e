/*
 * Chooses where the application's modules are loaded from. GetModuleCatalog returns a
 * configuration-based catalog when the "modules" config section lists at least one module.
 * Otherwise it returns a watchable directory catalog over the service directories copied in by the
 * constructor, with a fixed list of file names marked ignorable. RunUnderMemProfiler is copied
 * into the directory catalog only when GetModuleCatalog runs, so it must be set before that call
 * to have any effect.
 */
namespace Intel.DAL.MasterFrame.Impl
{
    using Intel.Composite.Interface;
    using Intel.Composite.Modularity;
    using Intel.Composite.UnityExtensions;
    using Intel.DAL.MasterFrame.Utils;
    using log4net;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;

    [GuidAttribute("2b2587b3-d9c0-4161-94f1-ba7429b26118"), ComVisibleAttribute(true)]
    internal class Bootstrapper : UnityBootstrapper
    {
        /// <summary>
        /// Stays false unless RunUnderMemProfiler is set, and is read only when the directory
        /// catalog is built.
        /// </summary>
        private bool _bNoAppDomainCreation;
        /// <summary>
        /// The logger is keyed to MasterFrameServer rather than this class, so these entries appear
        /// under the server's logger name.
        /// </summary>
        private readonly ILog _logger = LogManager.GetLogger(typeof(MasterFrameServer));
        /// <summary>
        /// Filled once by the constructor and then only read, in order, by GetModuleCatalog.
        /// </summary>
        private List<string> _serviceDirectories = new List<string>();

        public Bootstrapper(List<string> serviceDirectories)
        {
            // Copies the caller's entries, so later changes to the caller's list do not reach the
            // catalog; a null list throws here.
            _serviceDirectories.AddRange(serviceDirectories);
        }

        /// <summary>
        /// Write-only, with no getter, and its value goes straight into the directory catalog's
        /// NoAppDomainCreation setting.
        /// </summary>
        public bool RunUnderMemProfiler
        {
            set
            {
                _bNoAppDomainCreation = value;
            }
        }

        protected override IModuleCatalog GetModuleCatalog()
        {
            // We first need to see if someone has specificed a module catalog.  If they have
            // we assume the expect us to use that explicit catalog.
            ModulesConfigurationSection section = MfConfigurationManager.GetSection("modules") as ModulesConfigurationSection;
            // A section that exists but has no modules falls through to directory scanning, so an
            // empty section behaves like no section.
            if (section != null && section.Modules.Count > 0)
            {
                // The log names the registered config file path, which tells whoever reads the log
                // which file the module list came from.
                _logger.InfoFormat("IModuleCatalog:GetModuleCatalog: return ConfigurationModuleCatalog with {0} modules defined in {1}", section.Modules.Count, Path.Combine(MfConfigurationManager.MasterFrameRegisteredLocation, MfConfigurationManager.MasterFrameConfigFileName));
                return new ConfigurationModuleCatalog(section);
            }

            // Else we carry on as normal and use the default directory catalog.
            MultiWatchableDirectoryModuleCatalog catalog = new MultiWatchableDirectoryModuleCatalog(this.Container);
            // Only the directory catalog receives this flag; the configuration catalog returned
            // above ignores RunUnderMemProfiler.
            catalog.NoAppDomainCreation = _bNoAppDomainCreation;
            // Paths are added in constructor order; for example, the server's own folder comes
            // first when the parameterless server constructor built the list.
            catalog.ModulePaths.AddRange(_serviceDirectories);

            // Joins the directories one per line for the log message; with no directories the
            // message ends with an empty list.
            StringBuilder catalogs = new StringBuilder();
            foreach (string path in _serviceDirectories)
            {
                catalogs.AppendLine(path);
            }
            _logger.InfoFormat("IModuleCatalog:GetModuleCatalog: return MultiWatchableDirectoryModuleCatalog on dir(s): {0}", catalogs);
            // Marks a fixed list of file names as ignorable in the directory catalog; the
            // configuration catalog path above never receives this list.
            catalog.IgnorableFiles.AddRange(new string[] { "DalIpcApiImpl_Mono_x86.dll", 
                                                        "DalIpcApiImpl_Net_x64.dll",
                                                        "DalIpcApiImpl_Net_x86.dll",
                                                        "DalManaged.Common.dll",
                                                        "DalManaged.Green.dll",
                                                        "DalManaged.Orange.dll",
                                                        "DalManaged.Red.dll",
                                                        "diasmlib_x86.dll",
                                                        "diasmlib_x86.orange.dll",
                                                        "diasmlib_x86.red.dll",
                                                        "diasmlib_x86.green.dll",
                                                        "diasmlib_x64.dll",
                                                        "diasmlib_x64.orange.dll",
                                                        "diasmlib_x64.red.dll",
                                                        "diasmlib_x64.green.dll",
                                                        "iasmlib_x86.dll",
                                                        "iasmlib_x86.orange.dll",
                                                        "iasmlib_x86.red.dll",
                                                        "iasmlib_x86.green.dll",
                                                        "iasmlib_x64.dll",
                                                        "iasmlib_x64.orange.dll",
                                                        "iasmlib_x64.red.dll",
                                                        "iasmlib_x64.green.dll",
                                                        "IpcApiAccess_x64.dll",
                                                        "IpcApiAccess_x86.dll",
                                                        "IpcApiImpl_Event_x64.dll",
                                                        "IpcApiImpl_Event_x86.dll",
                                                        "IpcApiLogging_x64.dll",
                                                        "IpcApiLogging_x86.dll",
                                                        "IpcApi_x64.dll",
                                                        "IpcApi_x86.dll",
                                                        "log4net.dll",
                                                        "log4net.Green.dll",
                                                        "log4net.Orange.dll",
                                                        "PcieDriverInterface_x64.dll",
                                                        "PcieDriverInterface_x86.dll",
                                                        "Python.CPython26_x86.dll",
                                                        "Python.CPython27_x86.dll",
                                                        "Python.IronPython26.dll",
                                                        "SoftwareDebugUnitTests.dll",
                                                        "TargSim_x86.dll",
                                                        "TargSim_x64.dll",
                                                        "USB_IO_Native_x86.dll",
                                                        "USB_IO_Native_x64.dll" });
            // The catalog is returned configured but not yet populated, since this method itself
            // loads no modules.
            return catalog;
        }
    }
}
