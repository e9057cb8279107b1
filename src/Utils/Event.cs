/*
 * A static event bus keyed by enum values. Each enum type gets its own Impl<T> with a private map
 * from key to handler set, so equal numeric values of different enums never share handlers.
 * Handlers are stored as plain delegates and called by reflection with as many leading arguments
 * as they declare. Once and Until build on Subscribe and Unsubscribe.
 */
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Utils
{
    public static class Event
    {
        static class Impl<T>
            where T : Enum
        {
            /// <summary>
            /// A HashSet, so subscribing the same delegate instance twice keeps a single entry.
            /// </summary>
            private static readonly Dictionary<T, HashSet<Delegate>> map = [];

            public static void Clear()
            {
                map.Clear();
            }

            public static void Unsubscribe(T key, Delegate? record)
            {
                if (!map.TryGetValue(key, out var lst))
                    return;
                lst.Remove(record!);
            }

            public static void Invoke(T key, params object[] args)
            {
                if (!map.TryGetValue(key, out var lst))
                    return;
                // Looping over a snapshot lets handlers, such as the Once cleanup, unsubscribe
                // during the loop, and handlers removed mid-loop still run in this pass.
                foreach (var action in lst.ToArray())
                {
                    var ps = action?.Method.GetParameters();
                    if (ps == null)
                        continue;
                    var cnt = ps.Length;
                    // Handlers that need more parameters than were passed are skipped.
                    if (cnt > args.Length)
                        continue;
                    var last = ps.LastOrDefault();
                    // A handler whose last parameter is named args or marked params gets the whole
                    // argument array as its single argument.
                    if (last?.Name == "args" || last?.GetCustomAttribute<ParamArrayAttribute>() != null)
                        action!.DynamicInvoke([args]);
                    else
                    {
                        // Otherwise the first cnt arguments are passed: args (1, 2, 3) and a
                        // handler (int i) give cnt 1, so the call gets [1].
                        var m = RuntimeHelpers.GetSubArray(args, new(Index.Start, cnt));
                        action!.DynamicInvoke(m);
                    }
                }
            }

            public static void Once(T key, Delegate action)
            {
                Subscribe(
                    key,
                    action
                );
                Action? onceHandler = null;
                // The cleanup is parameterless, so it runs on any invocation of the key and
                // removes both itself and the action after their first run.
                onceHandler = () =>
                {
                    Unsubscribe(key, onceHandler!);
                    Unsubscribe(key, action);
                };
                Subscribe(
                    key,
                    onceHandler
                );
            }

            public static Task Until(T key)
            {
                var t = new TaskCompletionSource();
                Once(key, () => { t.TrySetResult(); });
                return t.Task;
            }

            public static Delegate? Subscribe(T key, Delegate? action)
            {
                if (map.TryGetValue(key, out var lst))
                {
                    lst.Add(action!);
                    return action;
                }
                map.Add(key, [action!]);
                return action;
            }
        }

        public static void Invoke<T>(T key, params object[] args) where T : Enum
        {
            Impl<T>.Invoke(key, args);
        }

        public static Delegate? Subscribe<T>(T key, Delegate? action)
            where T : Enum
        {
            return Impl<T>.Subscribe(key, action);
        }

        public static void Unsubscribe<T>(T key, Delegate? record)
            where T : Enum
        {
            Impl<T>.Unsubscribe(key, record);
        }

        public static void Clear<T>()
            where T : Enum
        {
            Impl<T>.Clear();
        }

        public static void Once<T>(T key, Delegate action)
            where T : Enum
        {
            Impl<T>.Once(key, action);
        }

        public static Task Until<T>(T key) where T : Enum
        {
            return Impl<T>.Until(key);
        }
    }
}
