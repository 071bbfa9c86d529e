// Stand-in for the composite application framework's Unity bootstrapper, which cannot be had here.
// The container is Unity 5's.
namespace Intel.Composite.UnityExtensions
{
    using Intel.Composite.Interface;
    using Intel.Composite.Modularity;
    using System;
    using Unity;

    public abstract class UnityBootstrapper
    {
        public IUnityContainer Container { get; private set; }

        protected abstract IModuleCatalog GetModuleCatalog();

        /// <summary>
        /// Creates the container with the framework's services, then creates each module of the
        /// catalog through it and initializes it. Any failure ends with ModularityException.
        /// </summary>
        public void Run()
        {
            Container = new UnityContainer();
            Container.RegisterInstance<IServiceRegistry>(new ServiceRegistry(Container));
            Container.RegisterInstance<IEventBroker>(new EventBroker());

            IModuleCatalog catalog = GetModuleCatalog();
            Container.RegisterInstance(catalog);
            try
            {
                foreach (Type type in catalog.GetModuleTypes())
                {
                    ((IModule)Container.Resolve(type)).Initialize();
                }
            }
            catch (ModularityException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new ModularityException("A module could not be loaded, created or initialized: " + e.Message, e);
            }
        }
    }

    internal class ServiceRegistry : MarshalByRefObject, IServiceRegistry
    {
        readonly IUnityContainer _container;

        public ServiceRegistry(IUnityContainer container)
        {
            _container = container;
        }

        public T GetService<T>()
        {
            return _container.Resolve<T>();
        }
    }

    internal class EventBroker : MarshalByRefObject, IEventBroker
    {
    }
}
