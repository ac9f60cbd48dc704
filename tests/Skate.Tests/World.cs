using System;
using System.IO;
using System.Linq;
using Skate.Play;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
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
            Keyboard.current = new Keyboard();
            Gamepad.current = null;
            ConsoleHost.TakeOutput();
        }

        /// <summary>Starts the game at the main menu, as `dotnet run --project play` does.</summary>
        protected void StartGame()
        {
            Scenes.RegisterGame();
            SceneManager.LoadScene(0);
            Engine.Step(2);
        }

        /// <summary>Types console commands, then lets a few frames run.</summary>
        protected string Send(params string[] lines)
        {
            foreach (var l in lines)
            {
                ConsoleHost.Send(l);
                Engine.Step(3);
            }
            return ConsoleHost.TakeOutput();
        }

        /// <summary>What `screen` prints.</summary>
        protected string Screen() => Send("screen");

        /// <summary>The screen point at the middle of a drawn text, to click it.</summary>
        protected string At(string text)
        {
            var t = GUI.Texts.First(d => d.text == text);
            return $"{t.rect.center.x:F0} {t.rect.center.y:F0}";
        }

        protected string Scene => SceneManager.GetActiveScene().name;

        public virtual void Dispose()
        {
            Engine.Reset();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
