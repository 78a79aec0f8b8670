/*
 * Checks the ongoing effects each class puts on a character: scaled stamina cost, hunger and
 * weight with a held curse floor, Rogue air jumps paid from extra stamina first, and Medic heals
 * on H with a cooldown and ten charges. It also covers Astronaut jump strength and low gravity
 * while airborne, Great Epee slowing and periodic knockouts, and Jester's extra damage. Most tests
 * end by switching to a classless hat and checking the effect is gone. The Medic test patches
 * ShowMedicHealEffectRPC with a Harmony prefix to record what is sent, and removes the patch in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Peak.Afflictions;
using PeakClassMod.Handlers;
using TMPro;
using UnityEngine;
using Xunit;
using S = CharacterAfflictions.STATUSTYPE;

namespace PeakClassMod.Tests
{
    public class ClassEffectTests : Host
    {
        private static void Jump(Character ch)
        {
            ch.input.jumpWasPressed = true;
            Engine.Step();
        }

        private static void SwitchHat(Character ch, string hat)
        {
            PutOnHat(ch, hat);
            // 0.6 seconds after a hat change is long enough for the tests to expect the new
            // class's values in place.
            Engine.Run(0.6f);
        }

        private static bool RunUntil(Func<bool> done, float seconds)
        {
            // The loop counts 0.02 per Step, so seconds limits the number of steps, for example
            // 0.7 gives about 35; the last done() also reports a condition met on the final step.
            for (float t = 0f; t < seconds && !done(); t += 0.02f) Engine.Step();
            return done();
        }

        /// <summary>
        /// Beanie is the baseline: stamina cost 0.1, hunger 0.1, weight 0.025 for a compass, curse
        /// 0. Scout costs 0.08 and gets 0.17 hunger and half the weight; Bandana doubles hunger and
        /// weight and holds curse at 0.35; Medic holds it at 0.15; Astronaut gets 0.13 hunger.
        /// </summary>
        [Theory]
        [InlineData("Hat_Beanie", 0.1f, 0.1f, 0.025f, 0f)]
        [InlineData("Hat_Scoutmaster", 0.08f, 0.17f, 0.0125f, 0f)]
        [InlineData("Hat_Bandana", 0.1f, 0.2f, 0.05f, 0.35f)]
        [InlineData("Hat_Medic", 0.1f, 0.1f, 0.025f, 0.15f)]
        [InlineData("Hat_Astronaut", 0.1f, 0.13f, 0.025f, 0f)]
        public void ClassScalesStaminaHungerWeightAndHoldsCurse(string hat, float staminaCost, float hunger, float weight, float curse)
        {
            Character ch = SpawnLocal(hat);

            ch.data.currentStamina = 0.5f;
            ch.UseStamina(0.1f);
            Assert.Equal(0.5f - staminaCost, ch.data.currentStamina, 4);
            ch.refs.afflictions.AddStatus(S.Hunger, 0.1f);
            ch.player.AddItem(GameWorld.Prefab("Compass").itemID, null, out _);
            // UpdateWeight is private, so Harmony's Traverse calls it to count the compass at
            // once.
            Traverse.Create(ch.refs.afflictions).Method("UpdateWeight").GetValue();
            // Curse is zeroed and then read twice, once before the step and once from the stored
            // value after it, and both must equal the class floor.
            ch.refs.afflictions.SetStatus(S.Curse, 0f);
            float curseRead = Status(ch, S.Curse);
            Engine.Step();

            Assert.Equal(hunger, Status(ch, S.Hunger), 4);
            Assert.Equal(weight, Status(ch, S.Weight), 4);
            Assert.Equal(curse, curseRead, 4);
            Assert.Equal(curse, ch.refs.afflictions.currentStatuses[(int)S.Curse], 4);
        }

        [Fact]
        public void RogueJumpsInTheAirPayingExtraStaminaFirstUntilNoneIsLeft()
        {
            Character ch = SpawnLocal("Hat_NinjaHeadband");
            // The first jump and 0.26 seconds put the character in the air before the air jump.
            Jump(ch);
            Engine.Run(0.26f);
            // With 0.1 extra stamina, the air jump drains the extra to 0 and takes only 0.07 from
            // current stamina, since extra is spent first.
            ch.data.extraStamina = 0.1f;
            float before = ch.data.currentStamina;

            Jump(ch);
            Assert.Equal(0f, ch.data.extraStamina, 4);
            Assert.Equal(before - 0.07f, ch.data.currentStamina, 4);
            Engine.Run(0.2f);
            Assert.False(ch.data.isGrounded);

            // With no stamina left the air jump does not happen, and the character has landed 0.35
            // seconds later.
            ch.data.currentStamina = 0f;
            Jump(ch);
            Engine.Run(0.35f);
            Assert.True(ch.data.isGrounded);

            SwitchHat(ch, "Hat_Beanie");
            // Without the class the character is back to one jump and no extra jumps, so the
            // second press in the air does not keep it aloft.
            Assert.Equal((1, 0), (ch.data.jumpsRemaining, ch.data.extraJumps));
            ch.data.currentStamina = 1f;
            Jump(ch);
            Engine.Run(0.26f);
            Jump(ch);
            Engine.Run(0.2f);
            Assert.True(ch.data.isGrounded);
        }

        private static readonly List<int> HealsSent = new List<int>();

        private static void RecordHeal(int healsRemaining) => HealsSent.Add(healsRemaining);

        [Fact]
        public void MedicHealsInjuryWithHOnCooldownUpToTenTimes()
        {
            HealsSent.Clear();
            var harmony = new Harmony("tests.medic");
            // Harmony fills the prefix argument by parameter name, so RecordHeal's healsRemaining
            // must match the RPC's parameter; as a void prefix it lets the RPC run too.
            harmony.Patch(AccessTools.Method(typeof(ClassModNetwork), nameof(ClassModNetwork.ShowMedicHealEffectRPC)),
                prefix: new HarmonyMethod(typeof(ClassEffectTests), nameof(RecordHeal)));
            try
            {
                Character ch = SpawnLocal("Hat_Medic");
                TextMeshProUGUI line() => GameObject.Find("GAME/GUIManager/Canvas_HUD").transform.Find("MedicHealUI").GetComponent<TextMeshProUGUI>();
                void pressH() { Input.Press(KeyCode.H); Engine.Step(); }

                // At no injury, H leaves all 10 charges.
                pressH();
                Assert.Contains("10/10", line().text);
                ch.refs.afflictions.SetStatus(S.Injury, 1f);
                // Two quick presses give only one heal, injury 1 to 0.9, because the second press
                // falls in the cooldown, which the line shows as seconds like (1.9s).
                pressH();
                pressH();
                Engine.Step();
                Assert.Equal(0.9f, Status(ch, S.Injury), 4);
                Assert.Matches(@"9/10.*\(\d\.\ds\)", line().text);
                // Nine more presses, each after 2 seconds, use up the remaining charges; at 0/10 a
                // further press leaves injury at 0.5.
                for (int i = 0; i < 9; i++) { Engine.Run(2f); pressH(); }
                ch.refs.afflictions.SetStatus(S.Injury, 0.5f);
                Engine.Run(2f);
                pressH();
                Assert.Equal(0.5f, Status(ch, S.Injury), 4);
                Assert.Contains("0/10", line().text);
                // Each RPC carries the charges left after its heal, so the record runs 9 down to
                // 0.
                Assert.Equal(Enumerable.Range(0, 10).Reverse(), HealsSent);

                // Without the class the line is hidden and H heals nothing; putting the Medic hat
                // back gives a full 10/10 again.
                SwitchHat(ch, "Hat_Beanie");
                Assert.False(line().isActiveAndEnabled);
                pressH();
                Assert.Equal(0.5f, Status(ch, S.Injury), 4);
                SwitchHat(ch, "Hat_Medic");
                Assert.Contains("10/10", line().text);
            }
            finally
            {
                // Unpatching by this id removes only this test's patch, so other patches stay.
                harmony.UnpatchAll("tests.medic");
            }
        }

        [Fact]
        public void AstronautJumpsHigherAndFloatsInLowGravityUntilLanding()
        {
            Character ch = SpawnLocal("Hat_Astronaut");
            var move = Traverse.Create(ch.refs.movement);
            // Astronaut jumps with 1200 impulse, three times the plain 400, and sprints at 1.7
            // instead of 2.
            Assert.Equal((1200f, 1.7f), (move.Field("jumpImpulse").GetValue<float>(), ch.refs.movement.sprintMultiplier));
            bool lowGravity() => ch.refs.afflictions.afflictionList.Any(a => a is Affliction_LowGravity);

            // About a second into the jump the low-gravity affliction is on; the character lands
            // within 0.7 seconds more, and one step after landing it is removed.
            Jump(ch);
            Engine.Run(1.02f);
            Assert.True(lowGravity());
            Assert.True(RunUntil(() => ch.data.isGrounded, 0.7f));
            Engine.Step();
            Assert.False(lowGravity());

            SwitchHat(ch, "Hat_Beanie");
            Assert.Equal((400f, 2f), (move.Field("jumpImpulse").GetValue<float>(), ch.refs.movement.sprintMultiplier));
            Jump(ch);
            // Without the class the same 1.02 seconds end on the ground with no low gravity.
            Engine.Run(1.02f);
            Assert.True(ch.data.isGrounded);
            Assert.False(lowGravity());
        }

        [Fact]
        public void GreatEpeeIsSlowedAndKnockedOutEveryThirtyToSixtySeconds()
        {
            // Time is taken before the spawn so the knockout delay can be measured from it.
            float spawned = Time.time;
            Character ch = SpawnLocal("Hat_Propeller");
            Affliction_FasterBoi[] slow() => ch.refs.afflictions.afflictionList.OfType<Affliction_FasterBoi>().ToArray();
            Engine.Run(3f);
            // One slowing affliction with a 0.5 speed factor halves the movement modifier.
            Assert.Equal(0.5f, Assert.Single(slow()).moveSpeedMod);
            Assert.Equal(0.5f, ch.refs.movement.movementModifier);

            Assert.True(RunUntil(() => ch.data.passedOut, 65f));
            // Time from spawn less 5.5 seconds must lie in the 30 to 60 second window, with a 0.1
            // and 0.2 second margin.
            Assert.InRange(Time.time - spawned - 5.5f, 29.9f, 60.2f);
            // While knocked out, drowsiness is above 0.9, the slow is removed and movement is back
            // to 1.
            Assert.True(Status(ch, S.Drowsy) > 0.9f);
            Assert.Empty(slow());
            Assert.Equal(1f, ch.refs.movement.movementModifier);

            // Within 15 seconds the slow returns, the character is awake again and drowsiness is
            // at most 0.2.
            Assert.True(RunUntil(() => slow().Length > 0, 15f));
            Assert.False(ch.data.passedOut);
            Assert.True(Status(ch, S.Drowsy) <= 0.2f);

            SwitchHat(ch, "Hat_Beanie");
            Assert.Empty(slow());
            // A classless hat gives neither a knockout nor a slow over 70 seconds, longer than the
            // 60-second bound.
            Assert.False(RunUntil(() => ch.data.passedOut || slow().Length > 0, 70f));
        }

        [Theory]
        [InlineData("Hat_Jester", 0.12f)]
        [InlineData("Hat_Beanie", 0.1f)]
        public void JesterTakesMoreDamage(string hat, float expected)
        {
            Character ch = SpawnLocal(hat);
            // Each of six damage types gets 0.1 added, giving 0.12 for the Jester and 0.1 for the
            // plain hat, which is 1.2 times as much.
            foreach (S type in new[] { S.Injury, S.Hot, S.Cold, S.Poison, S.Curse, S.Spores })
            {
                ch.refs.afflictions.AddStatus(type, 0.1f);
                Assert.Equal(expected, Status(ch, type), 4);
            }
        }
    }
}
