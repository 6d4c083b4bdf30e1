// Stand-in for the outside AgileLabs framework: finds the application's classes in the
// assemblies beside the host that build on this framework, so a module DLL placed there is found too.
using System.Reflection;

namespace AgileLabs.TypeFinders
{
    public interface ITypeFinder
    {
        IEnumerable<Type> FindClassesOfType<T>(bool onlyConcreteClasses = true);

        IEnumerable<Type> FindClassesOfType(Type assignTypeFrom, bool onlyConcreteClasses = true);

        IList<Assembly> GetAssemblies();
    }

    public class AppTypeFinder : ITypeFinder
    {
        private readonly Lazy<IList<Assembly>> _assemblies = new(LoadAssemblies);

        public IEnumerable<Type> FindClassesOfType<T>(bool onlyConcreteClasses = true) => FindClassesOfType(typeof(T), onlyConcreteClasses);

        public IEnumerable<Type> FindClassesOfType(Type assignTypeFrom, bool onlyConcreteClasses = true)
        {
            return GetAssemblies()
                .SelectMany(assembly => assembly.GetTypes())
                .Where(type => type.IsClass && assignTypeFrom.IsAssignableFrom(type) && !(onlyConcreteClasses && type.IsAbstract))
                .ToList();
        }

        public IList<Assembly> GetAssemblies() => _assemblies.Value;

        /// <summary>
        /// Every assembly in the base directory that references this framework.
        /// </summary>
        private static IList<Assembly> LoadAssemblies()
        {
            var framework = typeof(ITypeFinder).Assembly;
            var assemblies = new List<Assembly>();
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    var assembly = Assembly.LoadFrom(file);
                    if (assembly.GetReferencedAssemblies().Any(name => name.Name == framework.GetName().Name))
                    {
                        assemblies.Add(assembly);
                    }
                }
                catch (BadImageFormatException)
                {
                    // not a managed assembly
                }
            }
            return assemblies;
        }
    }
}
