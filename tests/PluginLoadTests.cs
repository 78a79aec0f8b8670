/*
 * Reloads the mod through the BepInEx chainloader with console output captured, then checks the
 * patch summary and that a local medic-hat spawn gets the watcher handler and the medic class
 * state.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using PeakClassMod.Handlers;
using Xunit;

namespace PeakClassMod.Tests
{
    public class PluginLoadTests : Host
    {
        [Fact]
        public void LoadedPluginAppliesEveryPatchAndHatGivesClassOnStart()
        {
            UnityEngine.Object.Destroy(Plugin.gameObject);
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try { Chainloader.LoadPlugins(typeof(PeakClassModPlugin).Assembly); }
            finally { Console.SetOut(console); }
            // The leading [1-9] rejects a zero success count, so at least one patch must have
            // applied.
            Assert.Matches(@"[1-9]\d* patchs OK, 0 échoués", log.ToString());

            Character ch = SpawnLocal("Hat_Medic");

            Assert.NotNull(ch.GetComponent<ClassWatcherHandler>());
            Assert.Equal("Medic", PeakClassModPlugin.currentClass);
            Assert.True(PeakClassModPlugin.medicActive);
        }
    }
}
