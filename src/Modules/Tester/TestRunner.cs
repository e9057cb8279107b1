/*
 * Finds and runs test methods by reflection when the program is started with a --run-tests
 * argument. A method is a test if it carries TestCaseAttribute, and the TestTopicAttribute on its
 * declaring class puts it in a group, so --run-tests=Topic keeps only that group. Tests run one
 * after another, each awaited before the next, and each outcome plus a pass/fail total goes
 * through Extensions.AddLog. The Tests namespace holds the event-system tests, which drive Event
 * with timed callbacks and report through a TaskCompletionSource whose first TrySetResult decides
 * the result.
 */
using System.Diagnostics;
using System.Reflection;
using Utils;

namespace Modules.Tester
{
    [AttributeUsage(AttributeTargets.Class)]
    sealed class TestTopicAttribute(string topic) : Attribute
    {
        public string Topic { get; set; } = topic;
    }

    [AttributeUsage(AttributeTargets.Method)]
    sealed class TestCaseAttribute : Attribute { }

    /// <summary>
    /// The largest int priority, so the module manager's descending sort puts this runner ahead of
    /// modules with zero or positive priority.
    /// </summary>
    [Module(int.MaxValue)]
    public class TestRunner : IModule
    {
        public bool Init(string[] args)
        {
            foreach (var arg in args)
            {
                // Any argument that starts with the flag matches, and the text after the first '='
                // becomes the topic: "--run-tests" runs every test and "--run-tests=EventSystem"
                // runs only that topic.
                if (arg.StartsWith("--run-tests"))
                {
                    var separator = arg.IndexOf('=');
                    // The returned task is not awaited, so Init reports success at once while the
                    // tests go on asynchronously.
                    RunTestCases(separator < 0 ? null : arg[(separator + 1)..]);
                }
            }
            return true;
        }

        public string GetError() => "";

        private static async Task RunTestCases(string? topic = null)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // A lazy sequence of public methods with TestCaseAttribute; they are invoked with a
            // null target, so instance methods throw and count as failed.
            var methods = assembly.GetMethodsWithAttribute<TestCaseAttribute>();
            Extensions.AddLog("Running " + (topic ?? "All") + " Tests....");
            if (topic == null)
            {
                var topics = assembly
                    .GetTypesWithAttribute<TestTopicAttribute>()
                    .Map(e => e.GetCustomAttribute<TestTopicAttribute>().Topic);
                Extensions.AddLog("Current available topic options:");
                foreach (var item in topics)
                {
                    Extensions.AddLog(item);
                }
            }
            else
            {
                methods = methods.Filter(e =>
                {
                    // The topic comes from the method's declaring class, not from the method.
                    var atr = e.DeclaringType!.GetCustomAttribute<TestTopicAttribute>();
                    return topic != null && atr.Topic == topic;
                });
            }
            int failed = 0,
                passed = 0;
            foreach (var method in methods)
            {
                var watch = new Stopwatch();
                watch.Start();
                try
                {
                    // Only bool and Task<bool> return types are evaluated; methods returning
                    // anything else appear in the final executed count but in neither passed nor
                    // failed.
                    if (method.ReturnType == typeof(bool))
                    {
                        var result = method.Invoke(null, []).Equals(true);
                        watch.Stop();
                        var time = watch.ElapsedMilliseconds;
                        Extensions.AddLog(
                            $"{method.Name}, {(result ? "passed" : "failed")}, cost: {time}ms"
                        );
                        if (result)
                            passed++;
                        else
                            failed++;
                    }
                    else if (method.ReturnType == typeof(Task<bool>))
                    {
                        var task = method.Invoke(null, []) as Task<bool>;
                        // Awaiting here keeps the tests strictly sequential and makes the
                        // stopwatch include the asynchronous time, so a test resolved by a 200 ms
                        // timer logs about 200ms.
                        await task!;
                        watch.Stop();
                        var time = watch.ElapsedMilliseconds;
                        Extensions.AddLog(
                            $"{method.Name}, {(task!.Result ? "passed" : "failed")}, cost: {time}ms"
                        );
                        if (task!.Result)
                            passed++;
                        else
                            failed++;
                    }
                }
                catch (Exception ex)
                {
                    // Reflection wraps exceptions thrown synchronously in
                    // TargetInvocationException, so the logged message may be the wrapper's;
                    // exceptions from an awaited task arrive unwrapped.
                    failed++;
                    watch.Stop();
                    Extensions.AddLog(ex.Message);
                }
            }

            Extensions.AddLog($"Excuted {methods.Count()} tests, passed:{passed}, failed:{failed}");
        }

        public void PostInit() { }
    }
}

namespace Tests
{
    using Utils;
    using Modules.Tester;

    [TestTopic("EventSystem")]
    static class EventTests
    {
        enum TestEnum
        {
            Test1,
            Test2,
            Test3,
            Test4,
            Test5,
            Test6
        }

        /// <summary>
        /// Shares the numeric value 5 with TestEnum.Test6, which lets TestCrossSub show that keys
        /// of different enum types stay apart.
        /// </summary>
        enum TestEnum2
        {
            Test6 = 5
        }


        [TestCase]
        public static Task<bool> TestSubscribe()
        {
            // The event fires at 200 ms and the false fallback at 250 ms, and whichever
            // TrySetResult runs first fixes the result.
            var t = new TaskCompletionSource<bool>();
            Event.Subscribe(TestEnum.Test1, () => { t.TrySetResult(true); });
            Extensions.Wait(200, () =>
            {
                // The extra argument 1 is dropped for the parameterless handler, because a handler
                // gets only as many arguments as it declares.
                Event.Invoke(TestEnum.Test1, 1);
            });
            Extensions.Wait(250, () => { t.TrySetResult(false); });
            return t.Task;
        }

        [TestCase]
        public static Task<bool> TestUnsubscribe()
        {
            var t = new TaskCompletionSource<bool>();
            var handle = Event.Subscribe(TestEnum.Test1, () => { t.TrySetResult(false); });
            Event.Unsubscribe(TestEnum.Test1, handle);
            Extensions.Wait(200, () =>
            {
                Event.Invoke(TestEnum.Test1, 1);
            });
            Extensions.Wait(250, () => { t.TrySetResult(true); });
            return t.Task;
        }

        [TestCase]
        public static Task<bool> TestSubscribeMultiParam()
        {
            var t = new TaskCompletionSource<bool>();
            int count = 0;
            Event.Subscribe(TestEnum.Test1, () => { count++; });
            Event.Subscribe(TestEnum.Test1, (int i) => { count++; });
            Extensions.Wait(200, () =>
            {
                // With arguments 1, 2, 3 the parameterless handler gets none and the int handler
                // gets only 1, so both run and count becomes 2.
                Event.Invoke(TestEnum.Test1, 1, 2, 3);
                t.TrySetResult(count == 2);
            });
            return t.Task;
        }

        [TestCase]
        public static Task<bool> TestEventPerformence()
        {
            var t = new TaskCompletionSource<bool>();
            int count = 0;
            Event.Subscribe(TestEnum.Test2, () => { count++; });
            Extensions.Wait(200, () =>
            {
                int times = 10000000;
                for (int i = 0; i != times; ++i)
                {
                    Event.Invoke(TestEnum.Test2, 1, 2, 3);
                }
                t.TrySetResult(count == times);
            });
            return t.Task;
        }

        [TestCase]
        public static Task<bool> TestEventOnce()
        {
            var t = new TaskCompletionSource<bool>();
            int i = 0;
            // Each Once call adds the action and a cleanup handler. The first Invoke runs all four
            // and removes them, so the second Invoke finds nothing and i stays 2.
            Event.Once(
                TestEnum.Test4,
                () =>
                {
                    i++;
                }
            );
            Event.Once(
                TestEnum.Test4,
                () =>
                {
                    i++;
                }
            );
            Extensions.Wait(200, () =>
            {
                Event.Invoke(TestEnum.Test4);
                Event.Invoke(TestEnum.Test4);
                t.TrySetResult(i == 2);
            });
            return t.Task;
        }

        [TestCase]
        public static async Task<bool> TestEventUntil()
        {
            Extensions.Wait(200, () =>
            {
                Event.Invoke(TestEnum.Test5);
            });
            // There is no timeout here: the runner waits until the event fires from the 200 ms
            // timer.
            await Event.Until(TestEnum.Test5);
            return true;
        }

        public static Task<bool> TestEventPerformenceQuant()
        {
            var t = new TaskCompletionSource<bool>();
            int count = 0;
            int cnt = 10000000;
            for (int i = 0; i != cnt; ++i)
            {
                Event.Subscribe(
                    TestEnum.Test2,
                    () =>
                    {
                        count++;
                    }
                );
            }

            Extensions.Wait(200, () =>
            {
                Event.Invoke(TestEnum.Test2, 1, 2, 3);
                t.TrySetResult(count == cnt);
            });
            return t.Task;
        }

        [TestCase]
        public static Task<bool> TestCrossSub()
        {
            var t = new TaskCompletionSource<bool>();
            Event.Subscribe(
                TestEnum.Test6,
                () =>
                {
                    t.TrySetResult(false);
                }
            );
            // Invoke runs synchronously, so the task is already resolved when it is returned, and
            // only the TestEnum2 handler sees the event.
            Event.Subscribe(TestEnum2.Test6, () => { t.TrySetResult(true); });
            Event.Invoke(TestEnum2.Test6);
            return t.Task;
        }
    }
}
