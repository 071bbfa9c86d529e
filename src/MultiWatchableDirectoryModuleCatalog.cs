namespace Intel.DAL.MasterFrame.Utils
{
    using Intel.Composite.Interface;
    using Intel.Composite.Modularity;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using Unity;

    /// <summary>
    /// The modules of every .dll and .exe in each of ModulePaths, but for IgnorableFiles. While the
    /// server runs, the directories are watched, and the modules of an assembly that appears there
    /// later are created through the container and initialized.
    /// </summary>
    public class MultiWatchableDirectoryModuleCatalog : IModuleCatalog
    {
        readonly ILog _logger = LogManager.GetLogger(typeof(MultiWatchableDirectoryModuleCatalog));
        readonly IUnityContainer _container;
        // Keeps the watchers alive as long as the catalog, which the container holds.
        readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();
        readonly HashSet<string> _inspectedFiles = new HashSet<string>();

        public MultiWatchableDirectoryModuleCatalog(IUnityContainer container)
        {
            _container = container;
            ModulePaths = new List<string>();
            IgnorableFiles = new List<string>();
        }

        public List<string> ModulePaths { get; private set; }
        public List<string> IgnorableFiles { get; private set; }

        /// <summary>When set, assemblies are inspected in the current AppDomain instead of a temporary one.</summary>
        public bool NoAppDomainCreation { get; set; }

        public IEnumerable<Type> GetModuleTypes()
        {
            List<string> files = new List<string>();
            foreach (string path in ModulePaths)
            {
                files.AddRange(Array.FindAll(Directory.GetFiles(path), IsCandidate));
            }
            List<Type> types = FindModules(files);

            foreach (string path in ModulePaths)
            {
                FileSystemWatcher watcher = new FileSystemWatcher(path);
                watcher.Created += OnFileChanged;
                watcher.Changed += OnFileChanged;
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            return types;
        }

        bool IsCandidate(string file)
        {
            string extension = Path.GetExtension(file).ToLowerInvariant();
            return (extension == ".dll" || extension == ".exe") && !IgnorableFiles.Contains(Path.GetFileName(file));
        }

        /// <summary>
        /// Inspects the files in a temporary AppDomain, unloaded afterwards, so that assemblies with
        /// no module are not left loaded; then loads the module types here.
        /// </summary>
        List<Type> FindModules(IEnumerable<string> files)
        {
            List<Type> types = new List<Type>();
            AppDomain domain = NoAppDomainCreation ? null : AppDomain.CreateDomain("MasterFrame module inspection", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                ModuleInspector inspector = domain == null ? new ModuleInspector() : (ModuleInspector)domain.CreateInstanceAndUnwrap(typeof(ModuleInspector).Assembly.FullName, typeof(ModuleInspector).FullName);
                foreach (string file in files)
                {
                    string[] typeNames;
                    try
                    {
                        typeNames = inspector.GetModuleTypeNames(file);
                    }
                    catch (Exception e)
                    {
                        throw new ModularityException(string.Format("{0} cannot be read as an assembly: {1}", file, e.Message), e);
                    }

                    _inspectedFiles.Add(file);
                    foreach (string typeName in typeNames)
                    {
                        _logger.InfoFormat("Module {0} found in {1}", typeName, file);
                        types.Add(Assembly.LoadFrom(file).GetType(typeName, true));
                    }
                }
            }
            finally
            {
                if (domain != null)
                {
                    AppDomain.Unload(domain);
                }
            }
            return types;
        }

        void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            lock (_inspectedFiles)
            {
                if (!IsCandidate(e.FullPath) || _inspectedFiles.Contains(e.FullPath))
                {
                    return;
                }

                try
                {
                    foreach (Type type in FindModules(new string[] { e.FullPath }))
                    {
                        ((IModule)_container.Resolve(type)).Initialize();
                        _logger.InfoFormat("Module {0} initialized.", type);
                    }
                }
                catch (Exception ex)
                {
                    // The file may still be being written; the next change event tries again.
                    _logger.Warn(ex.Message);
                }
            }
        }

        class ModuleInspector : MarshalByRefObject
        {
            public string[] GetModuleTypeNames(string file)
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types;
                }
                return Array.ConvertAll(Array.FindAll(types, t => t != null && t.IsClass && !t.IsAbstract && typeof(IModule).IsAssignableFrom(t)), t => t.FullName);
            }
        }
    }
}
