/*
 * Builds the global module list from every type in the running assembly marked with
 * ModuleAttribute, each created by its parameterless constructor in descending priority order.
 * Each module gets Init(args) and then PostInit before the next one is created. The first failed
 * Init returns false at once, and the modules already added stay in Modules.
 */
using System.Reflection;
using Utils;

namespace Modules
{
    [AttributeUsage(AttributeTargets.Class)]
    sealed class ModuleAttribute(int modulePriority = 0) : Attribute
    {
        public int ModulePriority { get; } = modulePriority;
    }

    public class ModuleManager
    {
        public static List<IModule> Modules { get; } = [];

        public static bool InitModules(string[] args)
        {
            Modules.Clear();
            Assembly assembly = Assembly.GetExecutingAssembly();
            var modules = assembly.GetTypesWithAttribute<ModuleAttribute>().ToList();
            modules.Sort(
                (lhs, rhs) =>
                {
                    var lval = lhs.GetCustomAttribute<ModuleAttribute>().ModulePriority;
                    var rval = rhs.GetCustomAttribute<ModuleAttribute>().ModulePriority;
                    // Priorities 5 and 0 give 0 - 5 = -5, so the priority-5 type comes first.
                    return rval - lval;
                }
            );
            foreach (var type in modules)
            {
                var module = (Activator.CreateInstance(type) as IModule)!;
                var success = module.Init(args);
                if (!success)
                    return false;
                Modules.Add(module);
                if (success)
                    module.PostInit();
            }
            return true;
        }
    }
}
