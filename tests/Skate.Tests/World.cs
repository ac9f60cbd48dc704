using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Skate.Tests
{
    /// <summary>
    /// Each test gets an empty stand-in world, its own SKATE_DATA folder, and a relay address on
    /// this machine where nothing listens.
    /// </summary>
    public abstract class World : IDisposable
    {
        protected readonly string DataDir = Path.Combine(Path.GetTempPath(), "skate-test-" + Guid.NewGuid().ToString("N"));

        protected World()
        {
            Directory.CreateDirectory(DataDir);
            Environment.SetEnvironmentVariable("SKATE_DATA", DataDir);
            Environment.SetEnvironmentVariable("SKATE_RELAY", "ws://127.0.0.1:9/relay-test");
            Engine.Reset();
        }

        public virtual void Dispose()
        {
            Engine.Reset();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
