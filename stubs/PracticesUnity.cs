// Stand-in for the Microsoft.Practices.Unity namespace of older Unity releases, which are not
// served: it hands the generic Resolve on to Unity 5's container.
namespace Microsoft.Practices.Unity
{
    using global::Unity;

    public static class UnityContainerExtensions
    {
        public static T Resolve<T>(this IUnityContainer container)
        {
            return (T)container.Resolve(typeof(T), null);
        }
    }
}
