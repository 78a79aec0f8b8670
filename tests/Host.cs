// Test helper: the host's part, as the example does it. Each test builds a fresh world, loads the
// plugin through BepInEx's loader (its Awake applies the patches, its OnDestroy removes them) and
// spawns characters wearing hats.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using PeakClassMod;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakClassMod.Tests
{
    public abstract class Host : IDisposable
    {
        protected Host()
        {
            GameWorld.Build();
            ClassManager.ResetAllFlags();
            UnityEngine.Random.InitState(7);
            Plugin = (PeakClassModPlugin)Chainloader.LoadPlugins(typeof(PeakClassModPlugin).Assembly).Single();
        }

        protected PeakClassModPlugin Plugin { get; }

        /// <summary>Spawns the local player's character wearing the hat and runs its first frames.</summary>
        protected Character SpawnLocal(string hatName, bool inAirport = false)
        {
            var ch = GameWorld.SpawnCharacter(PhotonNetwork.LocalPlayer, hatName, Vector3.zero, inAirport);
            Engine.Run(0.1f);
            return ch;
        }

        protected static float Status(Character ch, CharacterAfflictions.STATUSTYPE type) => ch.refs.afflictions.GetCurrentStatus(type);

        /// <summary>The character puts on the hat, as the game's hat change does.</summary>
        protected static void PutOnHat(Character ch, string hat) => ch.refs.customization.SetCharacterHat(GameWorld.HatIndex(hat));

        public void Dispose()
        {
            Engine.Reset();
            ClassManager.ResetAllFlags();
        }
    }
}
