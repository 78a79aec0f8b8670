/*
 * Tests the Jester's key-driven wheel and coin and the Plague class's ticks, using the AbilityHost
 * helpers to press keys, hold and use items and read HUD text. Random outcomes are fixed by
 * seeding UnityEngine.Random just before the press, and each row pairs a seed with the outcome it
 * gives. Plague checks count ticks as Bugfix.AllAttachedBugs entries whose character is the one
 * under test.
 */
using System.Linq;
using System.Reflection;
using PeakClassMod.Handlers;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Zorro.Core;
using S = CharacterAfflictions.STATUSTYPE;

namespace PeakClassMod.Tests
{
    public class JesterPlagueTests : AbilityHost
    {
        /// <summary>
        /// Sum of the four harmful statuses; the wheel test reads a total above 0.2 as a hazard
        /// having hit.
        /// </summary>
        private static float Hazards(Character ch) => Status(ch, S.Curse) + Status(ch, S.Hot) + Status(ch, S.Cold) + Status(ch, S.Poison);

        [Theory]
        [InlineData(1, false)]
        [InlineData(14, true)]
        public void JesterWheelTradesTheHeldItemForAnItemOrAHazardThenCoolsDown(int seed, bool hazard)
        {
            Character jester = SpawnLocal("Hat_Jester");
            Engine.Run(2f);
            Assert.Equal("PandorasBox", jester.player.itemSlots[0].GetPrefabName());
            // With nothing in hand T starts no wheel, so stamina stays at 1.
            Press(KeyCode.T);
            Assert.Equal(1f, jester.data.currentStamina, 3);

            jester.refs.items.EquipSlot(Optionable<byte>.Some(0));
            Random.InitState(seed);
            // The spin costs 0.4 stamina (1 to 0.6), adds 0.1 hunger and takes the held box out of
            // slot 0.
            Press(KeyCode.T);
            Assert.Equal(0.6f, jester.data.currentStamina, 3);
            Assert.Equal(0.1f, Status(jester, S.Hunger), 3);
            Assert.Null(jester.data.currentItem);
            Assert.True(jester.player.itemSlots[0].IsEmpty());
            Assert.True(jester.GetComponent<JesterRouletteUI>().IsRolling);
            // One step so the prompt text updates.
            Engine.Step();
            Assert.Contains("WHEEL ROLLING", Hud("JesterPromptUI").text);

            // After 8 s a hazard seed leaves slot 0 empty and raises hazards; an item seed refills
            // the slot.
            Engine.Run(8f);
            Assert.Equal(hazard, jester.player.itemSlots[0].IsEmpty());
            Assert.Equal(hazard, Hazards(jester) > 0.2f);

            // During cooldown T changes neither stamina nor the held compass, and the prompt shows
            // the seconds left.
            Hold(jester, "Compass");
            float stamina = jester.data.currentStamina;
            Press(KeyCode.T);
            Assert.Equal(stamina, jester.data.currentStamina);
            Assert.NotNull(jester.data.currentItem);
            Assert.Matches(@"SLOTS: .*\(\d+s\)", Hud("JesterPromptUI").text);
        }

        [Theory]
        [InlineData(1, KeyCode.Y, JesterCoinOutcome.Heads_InfiniteStamina)]
        [InlineData(8, KeyCode.V, JesterCoinOutcome.Tails_Poison)]
        [InlineData(2, KeyCode.Y, JesterCoinOutcome.Tails_Exhaustion)]
        [InlineData(4, KeyCode.V, JesterCoinOutcome.Tails_DrowsySlip)]
        public void JesterCoinGivesStaminaOnHeadsOrAPenaltyOnTailsThenCoolsDown(int seed, KeyCode key, JesterCoinOutcome outcome)
        {
            Character jester = SpawnLocal("Hat_Jester", inAirport: true);
            Engine.Run(20f); // the first coin is ready 20 s into the game
            // Stamina 0.5 lets exhaustion (down to 0) and the heads bonus be told apart.
            jester.data.currentStamina = 0.5f;
            Random.InitState(seed);
            Press(key);
            Assert.True(jester.GetComponent<JesterRouletteUI>().IsCoinFlipping);
            Engine.Run(3.2f);
            // Each check holds only for its own row's outcome.
            Assert.Equal(outcome == JesterCoinOutcome.Heads_InfiniteStamina, jester.infiniteStam && jester.data.extraStamina > 0.3f);
            Assert.Equal(outcome == JesterCoinOutcome.Tails_Poison, Status(jester, S.Poison) > 0.3f);
            Assert.Equal(outcome == JesterCoinOutcome.Tails_Exhaustion, jester.data.currentStamina == 0f);
            Assert.Equal(outcome == JesterCoinOutcome.Tails_DrowsySlip, Status(jester, S.Drowsy) > 0.2f && jester.data.slippy > 0f);

            // Heads infinite stamina is still on 9.2 s after the press and off by 10.2 s.
            Engine.Run(6f);
            Assert.Equal(outcome == JesterCoinOutcome.Heads_InfiniteStamina, jester.infiniteStam);
            Engine.Run(1f);
            Assert.False(jester.infiniteStam);
            // Both coin keys are then on a cooldown shown in minutes, so neither starts a flip.
            Press(KeyCode.Y);
            Press(KeyCode.V);
            Assert.False(jester.GetComponent<JesterRouletteUI>().IsCoinFlipping);
            Assert.Matches(@"COIN: .*\(1m\d\ds\)", Hud("JesterPromptUI").text);
        }

        private static Bugfix[] Ticks(Character ch) => Bugfix.AllAttachedBugs.Where(kv => kv.Value == ch).Select(kv => kv.Key).ToArray();

        /// <summary>A tick from the world jumps onto the character.</summary>
        private static Bugfix AttachTick(Character ch)
        {
            // Spawned through PhotonNetwork.Instantiate and attached by the character's view ID.
            var bug = PhotonNetwork.Instantiate("BugfixOnYou", Vector3.zero, Quaternion.identity).GetComponent<Bugfix>();
            bug.AttachBug(ch.photonView.ViewID);
            return bug;
        }

        [Fact]
        public void PlagueKeepsOneToThreeTicksThatWeighMoreWithAge()
        {
            Character plague = SpawnLocal("Hat_Plague");
            var hud = Hud("PlagueHUDText");
            // A Plague spawn starts with one tick adding 0.05 weight, and K adds none while the
            // timer shows 14:59.
            Assert.Single(Ticks(plague));
            Assert.Equal(0.05f, Status(plague, S.Weight), 2);
            Assert.Matches(@"Ticks: 1/3 .*\+5% wt.*\(14:59\)", hud.text);
            Press(KeyCode.K);
            Assert.Single(Ticks(plague));

            // 900 s in 1 s steps: the tick's weight grows to 0.2 and the timer is ready.
            Engine.Run(900f, 1f);
            Assert.Equal(0.2f, Status(plague, S.Weight), 2);
            Assert.Contains("[READY]", hud.text);
            // Two world ticks make three; K then adds none and the HUD shows the max.
            AttachTick(plague);
            AttachTick(plague);
            Press(KeyCode.K);
            Assert.Equal(3, Ticks(plague).Length);
            Assert.Contains("[MAX]", hud.text);

            // With every tick removed the character bleeds; after a further 31 s one tick is back,
            // and K adds a second.
            foreach (var bug in Ticks(plague)) bug.photonView.RPC("RPCA_Remove", RpcTarget.All);
            Engine.Run(30f, 1f);
            Assert.Empty(Ticks(plague));
            Assert.True(Status(plague, S.Injury) > 0.2f);
            Assert.Contains("BLEEDING", hud.text);
            Engine.Run(31f, 1f);
            Assert.Single(Ticks(plague));
            Press(KeyCode.K);
            Assert.Equal(2, Ticks(plague).Length);

            // Changing hat removes all ticks and hides the HUD.
            PutOnHat(plague, "Hat_Beanie");
            Engine.Step();
            Assert.Empty(Ticks(plague));
            Assert.False(hud.transform.parent.gameObject.activeSelf);
        }

        [Theory]
        [InlineData("FirstAidKit", 0.7f, 0f)]
        [InlineData("Antidote", 0.7f, 0.2f)]
        [InlineData("Cure-All", 0.6f, 0f)]
        public void PlagueHolderIsHurtByMedicine(string itemName, float plagueInjury, float otherInjury)
        {
            Character other = SpawnOther(2, "Hat_Beanie", new Vector3(2f, 0f, 0f));
            Character plague = SpawnLocal("Hat_Plague", inAirport: true);
            // Both start at 0.2 injury and use the same medicine; FirstAidKit takes the other to 0
            // but the Plague holder to 0.7 (0.2 + 0.5), Cure-All to 0.6.
            foreach (var c in new[] { plague, other })
            {
                c.refs.afflictions.SetStatus(S.Injury, 0.2f);
                Hold(c, itemName);
            }
            Use(false, plague, other);
            Assert.Equal(plagueInjury, Status(plague, S.Injury), 3);
            Assert.Equal(otherInjury, Status(other, S.Injury), 3);
        }

        [Fact]
        public void PlagueTickPoisonHealsAndMoreTicksSitOnArmAndTorso()
        {
            Character other = SpawnOther(2, "Hat_Beanie", new Vector3(2f, 0f, 0f));
            Character plague = SpawnLocal("Hat_Plague");
            // A tick on another character poisons them, while the Plague holder heals from 0.5
            // below 0.46 within 10 s, gets no poison and gains extra stamina.
            AttachTick(other);
            plague.refs.afflictions.SetStatus(S.Injury, 0.5f);
            Engine.Run(10f);
            Assert.True(Status(plague, S.Injury) < 0.46f);
            Assert.Equal(0f, Status(plague, S.Poison));
            Assert.True(plague.data.extraStamina > 0f);
            Assert.True(Status(other, S.Poison) > 0.04f);

            AttachTick(plague);
            AttachTick(plague);
            // Reads the private leg field of each tick; the expected order is Hip, then
            // LowerArm_L, then Torso.
            FieldInfo leg = typeof(Bugfix).GetField("leg", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.Equal(new[] { "Hip", "LowerArm_L", "Torso" }, Ticks(plague).Select(b => ((Transform)leg.GetValue(b)).name));
        }

        [Fact]
        public void PlagueTickFedByAnotherPlagueClearsInjury()
        {
            Character feeder = SpawnOther(2, "Hat_Plague", new Vector3(1f, 0f, 0f));
            Character plague = SpawnLocal("Hat_Plague", inAirport: true);
            plague.refs.afflictions.SetStatus(S.Injury, 0.6f);
            Hold(feeder, "BugfixTick");
            Interaction.instance.bestCharacter = plague.GetComponent<CharacterInteractible>();
            // Another Plague player feeding a BugfixTick uses up the item and clears 0.6 injury to
            // 0 with no poison.
            Use(true, feeder);
            Assert.Null(feeder.data.currentItem);
            Assert.Equal(0f, Status(plague, S.Injury));
            Assert.Equal(0f, Status(plague, S.Poison));
        }
    }
}
