using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests
{
    static class Helpers
    {
        public const string cRoot = "/user/Data/ThirdParty/SOLNOTEC";

        /// <summary>Waits up to the seconds given for the condition.</summary>
        public static bool waitFor(Func<bool> condition, double seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>A fresh folder of the test's own.</summary>
        public static string folder()
        {
            var path = Path.Combine(Path.GetTempPath(), "solnotec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>What the console printed while the action ran.</summary>
        public static string console(Action action)
        {
            var before = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(writer));
            try { action(); }
            finally { Console.SetOut(before); }
            return writer.ToString();
        }
    }
}
