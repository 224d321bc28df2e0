// Plays BepInEx's and the game's part for the tests, as example/Program.cs does: a config folder of
// the test's own, the plug-in loaded as BepInEx loads it, a player and frames.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using CocoSuit;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CocoSuit.Tests
{
    public abstract class Host : IDisposable
    {
        protected const float Frame = 1f / 60f;
        private readonly string dir = Directory.CreateTempSubdirectory("coco").FullName;
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;

        protected Host()
        {
            Engine.Reset();
            ModelReplacementAPI.suits.Clear();
            Chainloader.PluginInfos.Clear();
            Paths.ConfigPath = Path.Combine(dir, "config");
            Console.SetOut(log);
        }

        protected string Log => log.ToString();
        protected string Dir => dir;
        protected static string ConfigFile => Path.Combine(Paths.ConfigPath, "coco.CocoSuit.cfg");

        protected static void WriteConfig(string text)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigFile, text);
        }

        /// <summary>Loads the plug-in from the DLL at location (by default the built one, with its
        /// bundle beside it), with the other plug-ins named listed as loaded.</summary>
        protected static void Load(string location = null, params string[] loaded)
        {
            foreach (string guid in loaded) Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
            Chainloader.LoadPlugin(typeof(Plugin), location ?? typeof(Plugin).Assembly.Location);
        }

        /// <summary>A player who has put on the suit, one frame later.</summary>
        protected static PlayerControllerB Wear(string suit)
        {
            PlayerControllerB player = PlayerControllerB.Spawn();
            player.WearSuit(suit);
            Engine.Step(Frame);
            return player;
        }

        protected static Transform Find(GameObject root, string name) => root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        protected static GameObject Model(PlayerControllerB player) => player.GetComponent<BodyReplacementBase>()?.replacementModel;

        protected static void Play(float seconds, Action beforeEachFrame = null)
        {
            for (int i = 0; i < Math.Round(seconds / Frame); i++)
            {
                beforeEachFrame?.Invoke();
                Engine.Step(Frame);
            }
        }

        public void Dispose()
        {
            Console.SetOut(console);
            Engine.Reset();
            Directory.Delete(dir, true);
        }
    }
}
