/*
 * Exercises the mod's status and rogue-jump rules on spawned local or remote characters by setting
 * game state directly and asserting the resulting status value or helper answer. Every remote
 * spawn first adds a local beanie character, which the air-jump test then uses as the local one.
 */
using PeakClassMod.Patches;
using UnityEngine;
using Xunit;
using S = CharacterAfflictions.STATUSTYPE;

namespace PeakClassMod.Tests
{
    public class StatusRuleTests : Host
    {
        private Character SpawnRemote(string hat)
        {
            // Spawned first so that a local character exists and the hat under test goes on a
            // non-local player.
            SpawnLocal("Hat_Beanie");
            Character ch = GameWorld.SpawnCharacter(new Photon.Realtime.Player(2, "Remote"), hat, Vector3.zero);
            Engine.Step();
            return ch;
        }

        /// <summary>
        /// Rows: bandana curse at 0.5 minus 0.3 stops at 0.35 rather than 0.2; scoutmaster hunger
        /// loss is unscaled; a local jester's injury gain of 0.1 becomes 0.12 only through
        /// AdjustStatus, while AddStatus and remote characters keep 0.1.
        /// </summary>
        [Theory]
        [InlineData("Hat_Bandana", false, false, S.Curse, 0.5f, -0.3f, 0.35f)]
        [InlineData("Hat_Scoutmaster", false, false, S.Hunger, 0.5f, -0.1f, 0.4f)]
        [InlineData("Hat_Jester", false, false, S.Hunger, 0f, 0.1f, 0.1f)]
        [InlineData("Hat_Jester", false, false, S.Injury, 0.5f, -0.1f, 0.4f)]
        [InlineData("Hat_Jester", false, true, S.Injury, 0f, 0.1f, 0.12f)]
        [InlineData("Hat_Jester", true, false, S.Injury, 0f, 0.1f, 0.1f)]
        [InlineData("Hat_Scoutmaster", true, false, S.Hunger, 0f, 0.1f, 0.1f)]
        public void StatusRulesScaleLocalGainsAndHoldTheGeneralCurseFloor(string hat, bool remote, bool adjust, S type, float start, float amount, float expected)
        {
            Character ch = remote ? SpawnRemote(hat) : SpawnLocal(hat);
            CharacterAfflictions aff = ch.refs.afflictions;
            aff.SetStatus(type, start);

            if (adjust) aff.AdjustStatus(type, amount);
            else aff.AddStatus(type, amount);

            Assert.Equal(expected, aff.currentStatuses[(int)type], 4);
        }

        /// <summary>
        /// Extra stamina alone counts, 0.005 current plus 0.001 extra does not, infinite stamina
        /// counts at zero, and being passed out outweighs infinite full stamina.
        /// </summary>
        [Theory]
        [InlineData(false, false, 0f, 0.01f, true)]
        [InlineData(false, false, 0.005f, 0.001f, false)]
        [InlineData(false, true, 0f, 0f, true)]
        [InlineData(true, true, 1f, 1f, false)]
        public void RogueStaminaCountsExtraAndInfiniteButNotPassingOut(bool passedOut, bool infinite, float current, float extra, bool expected)
        {
            Character ch = SpawnLocal("Hat_NinjaHeadband");
            ch.data.passedOut = passedOut;
            ch.data.isInfiniteStamina = infinite;
            ch.data.currentStamina = current;
            ch.data.extraStamina = extra;

            Assert.Equal(expected, RogueJumpHelper.HasRogueStamina(ch));
        }

        [Fact]
        public void PendingAirJumpIsTakenOnceByItsCharacterWithinHalfASecond()
        {
            Character other = SpawnRemote("Hat_NinjaHeadband");
            Character ch = Character.localCharacter;

            RogueJumpHelper.MarkPendingAirJump(ch);
            Engine.Run(0.3f);
            Assert.False(RogueJumpHelper.ConsumePendingAirJump(other));
            Assert.True(RogueJumpHelper.ConsumePendingAirJump(ch));
            Assert.False(RogueJumpHelper.ConsumePendingAirJump(ch));

            // Waiting 0.6 s exceeds the half-second window, so the second mark has expired before
            // it is consumed.
            RogueJumpHelper.MarkPendingAirJump(ch);
            Engine.Run(0.6f);
            Assert.False(RogueJumpHelper.ConsumePendingAirJump(ch));
        }
    }
}
