/*
 * Shared helpers: a replaceable log sink that defaults to Console.WriteLine, delay helpers, lazy
 * Map and Filter, an eager Reduce, and reflection scans that lazily yield types or public methods
 * that carry a given attribute.
 */
using System.Reflection;

namespace Utils
{
    public static class Extensions
    {
        private static Action<string> logger = Console.WriteLine;

        public static void AddLog(string format, params object[] what)
        {
            var str = string.Format(format, what);
            logger(str);
        }

        /// <summary>
        /// A call with one string binds to this overload, so braces in the message are printed as
        /// they are and not parsed as format items.
        /// </summary>
        public static void AddLog(string msg)
        {
            logger(msg);
        }

        public static void SetLogger(Action<string> logger)
        {
            Extensions.logger = logger;
        }

        public static Task Wait(int timeMs)
        {
            // Negative times are clamped to 0.
            return Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, timeMs)));
        }

        /// <summary>
        /// Returns to the caller at once and runs the action after the delay; the caller cannot
        /// await it or catch what the action throws.
        /// </summary>
        public static async void Wait(int timeMs, Action? action = null)
        {
            await Wait(timeMs);
            action?.Invoke();
        }

        public static IEnumerable<U> Map<T, U>(this IEnumerable<T> list, Func<T, U> callback)
        {
            foreach (var item in list)
            {
                yield return callback(item);
            }
        }

        public static IEnumerable<T> Filter<T>(this IEnumerable<T> list, Func<T, bool> callback)
        {
            foreach (var item in list)
            {
                if (callback(item))
                    yield return item;
            }
        }

        public static U Reduce<T, U>(
            this IEnumerable<T> list,
            Func<T, U, U> callback,
            U initial = default!
        )
        {
            var cur = initial;
            foreach (var i in list)
            {
                // The accumulator is the second argument: summing 1, 2, 3 from 0 goes 1, 3, 6.
                cur = callback(i, cur);
            }
            return cur;
        }

        public static IEnumerable<Type> GetTypesWithAttribute<T>(this Assembly assembly)
            where T : Attribute
        {
            foreach (var type in assembly.GetTypes())
            {
                if (type.GetCustomAttributes<T>().Any())
                {
                    yield return type;
                }
            }
        }

        public static IEnumerable<MethodInfo> GetMethodsWithAttribute<T>(this Assembly assembly)
            where T : Attribute
        {
            foreach (var type in assembly.GetTypes())
            {
                // GetMethods returns public methods only, both static and instance, including
                // inherited ones.
                foreach (var method in type.GetMethods())
                {
                    if (method.GetCustomAttributes<T>().Any())
                    {
                        yield return method;
                    }
                }
            }
        }
    }
}
