using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Stubs.VisualStudio;
using Xunit;

// One Visual Studio stand-in runs in the test process (its main thread is the process's), so the tests
// that use it don't run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelriFen.Extension.Tests
{
    /// <summary>
    /// The Visual Studio stand-in, started once for the test run, with what it prints kept.
    /// </summary>
    internal static class VisualStudioHost
    {
        public static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        private static readonly Lazy<Instance> s_instance = new Lazy<Instance>(() =>
            Instance.Start(Path.Combine(Path.GetTempPath(), "welrifen-tests-" + Guid.NewGuid().ToString("N")), Lines.Enqueue));

        public static Instance Instance => s_instance.Value;

        public static T Get<T>() where T : class => Instance.ComponentModel.GetService<T>();

        /// <summary>
        /// Waits for a line the stand-in printed (the language server's log reaches the output window).
        /// </summary>
        public static Task WaitForLineAsync(string text) => WaitUntilAsync(() => Lines.Any(line => line.Contains(text)), $"a line with \"{text}\"");

        public static async Task WaitUntilAsync(Func<bool> condition, string what, int seconds = 30)
        {
            for (var waited = 0; waited < seconds * 10; waited++)
            {
                if (condition())
                {
                    return;
                }
                await Task.Delay(100);
            }
            throw new TimeoutException($"{what} did not happen; the stand-in printed:\n" + string.Join("\n", Lines.Reverse().Take(30).Reverse()));
        }
    }
}
