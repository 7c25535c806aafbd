using System;
using System.IO;
using CircuitTycoon.Game;
using CircuitTycoon.Player;
using UnityEngine;
using Xunit;

namespace CircuitTycoon.Tests
{
    [CollectionDefinition("Scene", DisableParallelization = true)]
    public class SceneCollection
    {
    }

    /// <summary>The game's one scene in the engine stand-in, played through the player's own commands,
    /// with saves and preferences in a fresh folder.</summary>
    [Collection("Scene")]
    public abstract class SceneTest : IDisposable
    {
        static SceneTest()
        {
            var data = Path.Combine(Path.GetTempPath(), "circuit-tycoon-tests-" + Environment.ProcessId);
            if (Directory.Exists(data)) Directory.Delete(data, true);
            Environment.SetEnvironmentVariable("CIRCUIT_TYCOON_DATA", data);
        }

        protected readonly GameRoot Root = new GameObject("GameRoot").AddComponent<GameRoot>();

        protected SceneTest()
        {
            Frames(2);
        }

        /// <summary>Starts a new game from the start screen, with the tutorial off.</summary>
        protected void NewGame()
        {
            Root.TutorialOnNewGame = false;
            Do("click New Game");
            Frames(2);
        }

        /// <summary>One player command, then a frame.</summary>
        protected void Do(string command)
        {
            Program.Apply(command);
            Frames(1);
        }

        protected static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Program.Frame(1f / 60f);
        }

        /// <summary>What the `screen` command prints.</summary>
        protected static string Screen()
        {
            var was = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            try { Program.Apply("screen"); }
            finally { Console.SetOut(was); }
            return text.ToString();
        }

        public void Dispose()
        {
            foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                if (t.parent == null) UnityEngine.Object.Destroy(t.gameObject);
            Frames(1);
        }
    }
}
