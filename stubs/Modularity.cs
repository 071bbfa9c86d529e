// Stand-in for the composite application framework's Intel.Composite.Modularity namespace, which
// cannot be had here: only the members MasterFrame calls.
namespace Intel.Composite.Modularity
{
    using Intel.Composite.Interface;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Reflection;

    /// <summary>A module: created through the container, then initialized.</summary>
    public interface IModule
    {
        void Initialize();
    }

    public class ModularityException : Exception
    {
        public ModularityException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>The "modules" section: one &lt;module assemblyFile="..." moduleType="..."/&gt; per module.</summary>
    public class ModulesConfigurationSection : ConfigurationSection
    {
        [ConfigurationProperty("", IsDefaultCollection = true)]
        public ModuleConfigurationElementCollection Modules
        {
            get { return (ModuleConfigurationElementCollection)base[""]; }
        }
    }

    public class ModuleConfigurationElementCollection : ConfigurationElementCollection
    {
        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        protected override string ElementName
        {
            get { return "module"; }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new ModuleConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ModuleConfigurationElement)element).ModuleType;
        }
    }

    public class ModuleConfigurationElement : ConfigurationElement
    {
        /// <summary>The module's assembly file; a relative path is taken from the application's base directory.</summary>
        [ConfigurationProperty("assemblyFile", IsRequired = true)]
        public string AssemblyFile
        {
            get { return (string)base["assemblyFile"]; }
        }

        [ConfigurationProperty("moduleType", IsRequired = true, IsKey = true)]
        public string ModuleType
        {
            get { return (string)base["moduleType"]; }
        }
    }

    /// <summary>The modules that a "modules" section lists.</summary>
    public class ConfigurationModuleCatalog : IModuleCatalog
    {
        readonly ModulesConfigurationSection _section;

        public ConfigurationModuleCatalog(ModulesConfigurationSection section)
        {
            _section = section;
        }

        public IEnumerable<Type> GetModuleTypes()
        {
            List<Type> types = new List<Type>();
            foreach (ModuleConfigurationElement module in _section.Modules)
            {
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, module.AssemblyFile);
                types.Add(Assembly.LoadFrom(file).GetType(module.ModuleType, true));
            }
            return types;
        }
    }
}
