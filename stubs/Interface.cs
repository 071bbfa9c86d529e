// Stand-in for the composite application framework's Intel.Composite.Interface namespace, which
// cannot be had here: only the members MasterFrame calls.
namespace Intel.Composite.Interface
{
    using System.Collections.Generic;
    using System;

    /// <summary>Hands out the framework's services registered in the container.</summary>
    public interface IServiceRegistry
    {
        T GetService<T>();
    }

    /// <summary>The framework's event broker; MasterFrame calls none of its members.</summary>
    public interface IEventBroker
    {
    }

    /// <summary>Lists the module types that the bootstrapper creates and initializes.</summary>
    public interface IModuleCatalog
    {
        IEnumerable<Type> GetModuleTypes();
    }
}
