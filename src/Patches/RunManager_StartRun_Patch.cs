/*
 * Once the game starts a run, waits 1.2 s on the plugin's coroutine runner and then re-applies the
 * local character's class. It then notifies the Plague handler and resets and re-gives the start
 * items.
 */
using System.Collections;
using HarmonyLib;
using PeakClassMod.Handlers;
using PeakClassMod.Utils;
using UnityEngine;

namespace PeakClassMod.Patches
{
    // Re-apply the active class on island after start.
    [HarmonyPatch(typeof(RunManager), "StartRun")]
    public class RunManager_StartRun_Patch
    {
        private static void Postfix()
        {
            // If Instance is null no coroutine starts and nothing is re-applied.
            PeakClassModPlugin.Instance?.StartCoroutine(ReApplyClassOnIsland());
        }

        private static IEnumerator ReApplyClassOnIsland()
        {
            yield return new WaitForSeconds(1.2f);

            // The local character is read after the delay. If none exists yet, the whole step is
            // skipped and never retried.
            Character ch = Character.localCharacter;
            if (ch != null)
            {
                var watcher = ch.GetComponent<ClassWatcherHandler>();
                if (watcher != null) watcher.CheckAndApplyClass(forceReapply: true);

                ch.GetComponent<PlagueHandler>()?.OnRunStarted();

                // Reset and re-give start items after island load
                var network = ch.GetComponent<ClassModNetwork>();
                if (network != null)
                {
                    network.ResetGivenItems();
                    network.TriggerStartItems();
                }
            }
        }
    }
}
