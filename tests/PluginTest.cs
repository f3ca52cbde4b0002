/*
 * What the tests share: each starts the plug-in as the loader does, in a game folder of its own and
 * with the console captured, and ends the game afterwards.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BorderHeim.Tests
{
    public abstract class PluginTest : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        protected readonly StringWriter Output = new StringWriter();

        protected PluginTest()
        {
            Paths.GameRootPath = Directory.CreateTempSubdirectory("borderheim").FullName;
            Console.SetOut(Output);
        }

        protected static string ConfigPath => Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");

        protected static Plugin Start() => (Plugin)Chainloader.LoadPlugins(typeof(Plugin).Assembly.Location).Single();

        /// <summary>Runs frames up to and through the next one whose number is a multiple of 32, where the periodic checks run.</summary>
        protected static void RunToCheck()
        {
            do
            {
                EngineLoop.Step();
            }
            while (Time.frameCount % 32 != 0);
        }

        public void Dispose()
        {
            EngineLoop.Quit();
            Minimap.LargeMapOpen = false;
            Localization.instance.SetLanguage("English");
            Console.SetOut(_console);
            Directory.Delete(Paths.GameRootPath, true);
        }
    }
}
