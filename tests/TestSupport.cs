namespace Intel.DAL.MasterFrame.Tests
{
    using Intel.Composite.Modularity;
    using Intel.DAL.MasterFrame.Utils;
    using log4net;
    using Microsoft.CSharp;
    using System;
    using System.CodeDom.Compiler;
    using System.IO;
    using System.Xml.Linq;
    using Xunit;

    static class TestSupport
    {
        static readonly string ConfigFile = Path.Combine(MfConfigurationManager.MasterFrameRegisteredLocation, MfConfigurationManager.MasterFrameConfigFileName);

        /// <summary>Any process that embeds the server creates the repository of its GeneralDebug logger.</summary>
        static TestSupport()
        {
            LogManager.CreateRepository("PublicLogging");
        }

        /// <summary>Rewrites MasterFrame's config file with these appSettings (key, value, ...) and "modules" section.</summary>
        public static void WriteConfig(string modules = "<modules />", params string[] settings)
        {
            XDocument config = XDocument.Load(ConfigFile);
            XElement appSettings = config.Root.Element("appSettings");
            appSettings.RemoveNodes();
            for (int i = 0; i < settings.Length; i += 2)
            {
                appSettings.Add(new XElement("add", new XAttribute("key", settings[i]), new XAttribute("value", settings[i + 1])));
            }
            config.Root.Element("modules").ReplaceWith(XElement.Parse(modules));
            config.Save(ConfigFile);
        }

        public static string NewDirectory()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mf-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Compiles an assembly of a unique name into the directory and returns that name. Its
        /// module, if any, stores the IServiceRegistry it was created with as AppDomain data under
        /// that name when initialized.
        /// </summary>
        public static string Compile(string directory, bool withModule)
        {
            string name = "M" + Guid.NewGuid().ToString("N");
            string source = withModule
                ? "public class Module : Intel.Composite.Modularity.IModule { readonly Intel.Composite.Interface.IServiceRegistry _registry; public Module(Intel.Composite.Interface.IServiceRegistry registry) { _registry = registry; } public void Initialize() { System.AppDomain.CurrentDomain.SetData(\"NAME\", _registry); } }"
                : "public class Plain { }";
            CompilerParameters parameters = new CompilerParameters(new[] { typeof(IModule).Assembly.Location }, Path.Combine(directory, name + ".dll"));
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source.Replace("NAME", name));
            Assert.Empty(results.Errors);
            return name;
        }
    }
}
