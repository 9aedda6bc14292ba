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

namespace SOLNOTEC.Tests
{
    using Newtonsoft.Json.Linq;
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Devices;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>The stand-in cloud on a free loopback port, serving the sample account, and a client of it that records what it reports.</summary>
    sealed class Cloud : IDisposable
    {
        public readonly NetatmoCloud.NetatmoCloud server = new NetatmoCloud.NetatmoCloud(JObject.Parse(File.ReadAllText("account.json")));
        public readonly SOLNOTECNetatmo client = new SOLNOTECNetatmo();
        public readonly ConcurrentQueue<string> added = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> updated = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> tokens = new ConcurrentQueue<string>();
        public int invalid;

        public Cloud()
        {
            server.Start("127.0.0.1", NetatmoCloud.NetatmoCloud.freePort());
            client.apiUrl = server.url;
            client.clientId = "sample-client";
            client.clientSecret = "sample-secret";
            client.refreshToken = "sample-refresh";
            client.onAdd = d => added.Enqueue(d.ID);
            client.onUpdate = d => updated.Enqueue(d.ID);
            client.onError = errors.Enqueue;
            client.onRefreshToken = tokens.Enqueue;
            client.onInvalidToken = () => Interlocked.Increment(ref invalid);
        }

        public JObject account => server.account;

        public int hits(string path) => server.hits.TryGetValue(path, out var count) ? count : 0;

        public T device<T>(string id) where T : class => client.devices.FirstOrDefault(d => d.ID == id) as T;

        /// <summary>Asks for a poll and waits until the path was asked for again, and a moment for the answer to be taken in.</summary>
        public void poll(string path)
        {
            var before = hits(path);
            client.Refresh();
            Assert.True(Helpers.waitFor(() => hits(path) > before));
            Thread.Sleep(300);
        }

        public void Dispose()
        {
            client.Dispose();
            server.Dispose();
        }
    }
}
