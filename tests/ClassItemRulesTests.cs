/*
 * Checks per-hat class rules on items and afflictions by spawning characters in a stepped world,
 * filling their item slots and driving the use inputs through engine frames. The helpers at the
 * top put an item into a slot and equip it, and hold and release primary or secondary use. Hurt
 * and Relieved set hunger and injury to a known sum and read whether it fell. Eat ties whether a
 * use was offered to whether the food actually went. Each theory runs a class hat that should
 * refuse next to a Hat_Beanie control and asserts both outcomes from one parameter.
 */
using System;
using System.Linq;
using Peak.Afflictions;
using PeakClassMod.Handlers;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Zorro.Core;
using static CharacterAfflictions.STATUSTYPE;

namespace PeakClassMod.Tests
{
    public class ClassItemRulesTests : Host
    {
        /// <summary>
        /// Name prefixes of the fungus items the Mushroomancer test looks for; instantiated copies
        /// get Unity's "(Clone)" suffix, so the lookup matches with StartsWith.
        /// </summary>
        private static readonly string[] Fungi = { "ShelfShroom", "BounceShroom", "CloudFungus" };

        // Afflictions the Gobelin refuses by the name of their type.
        private class Affliction_Confusion : Affliction
        {
            public override AfflictionType GetAfflictionType() => AfflictionType.Other;
        }

        private class Affliction_Spores : Affliction
        {
            public override AfflictionType GetAfflictionType() => AfflictionType.Spores;
        }

        private class Affliction_ZombieBite : Affliction
        {
            public override AfflictionType GetAfflictionType() => AfflictionType.ZombieBite;
        }

        /// <summary>
        /// Makes a character owned by a new Photon player with this actor number, placed actor
        /// units along x (actor 2 at x = 2), then runs 0.1 s so its start-up frames have passed.
        /// </summary>
        private static Character SpawnRemote(string hat, int actor)
        {
            Character ch = GameWorld.SpawnCharacter(new Photon.Realtime.Player(actor, "P" + actor), hat, Vector3.right * actor);
            Engine.Run(0.1f);
            return ch;
        }

        /// <summary>Puts the named item into the slot and takes it in hand.</summary>
        private static Item Take(Character ch, string name, byte slot = 2)
        {
            // Each call gives the item new instance data under a new Guid.
            ch.player.itemSlots[slot].SetItem(GameWorld.Prefab(name), new ItemInstanceData(Guid.NewGuid()));
            // Equipping the slot makes the item currentItem, which is returned; slot 2 by default
            // is the slot Eat and the feeding test read back.
            ch.refs.items.EquipSlot(Optionable<byte>.Some(slot));
            return ch.data.currentItem;
        }

        /// <summary>Holds the primary (or secondary) use input for the time, then lets go.</summary>
        private static void Press(Character ch, float seconds, bool secondary = false, bool release = true)
        {
            CharacterInput input = ch.input;
            // Both the WasPressed edge and the IsPressed level are set, so the first frame sees a
            // new press and later frames see the button held.
            if (secondary) input.useSecondaryWasPressed = input.useSecondaryIsPressed = true;
            else input.usePrimaryWasPressed = input.usePrimaryIsPressed = true;
            Engine.Run(seconds);
            // The held level is cleared even when release is false; then no release edge is
            // raised, so the caller judges what holding alone achieved.
            input.useSecondaryIsPressed = input.usePrimaryIsPressed = false;
            if (!release) return;
            if (secondary) input.useSecondaryWasReleased = true;
            else input.usePrimaryWasReleased = true;
            // One 20 ms step lets the release edge be handled.
            Engine.Step(0.02f);
        }

        private static void Hurt(Character ch)
        {
            // Hunger and injury 0.5 each make a sum of exactly 1, the baseline that Relieved
            // compares against.
            ch.refs.afflictions.currentStatuses[(int)Hunger] = ch.refs.afflictions.currentStatuses[(int)Injury] = 0.5f;
        }

        /// <summary>
        /// Example: food taking 0.1 off hunger leaves 0.4 + 0.5 = 0.9, below 1, so this is true;
        /// untouched, 1 is not below 1.
        /// </summary>
        private static bool Relieved(Character ch) => ch.refs.afflictions.currentStatuses[(int)Hunger] + ch.refs.afflictions.currentStatuses[(int)Injury] < 1f;

        /// <summary>
        /// Takes the food in hand and holds the use input; true when it was eaten (hunger or injury
        /// went down and the slot emptied), which must match whether its use was offered.
        /// </summary>
        private static bool Eat(Character ch, string food)
        {
            Hurt(ch);
            Item item = Take(ch, food);
            // One step after equipping before the offer is read.
            Engine.Step(0.02f);
            // Counts as offered only when both primary and secondary use are allowed.
            bool offered = item.CanUsePrimary() && item.CanUseSecondary();
            // A second of held use with no release; eating must finish while held.
            Press(ch, 1f, release: false);
            bool eaten = Relieved(ch) && ch.player.itemSlots[2].IsEmpty();
            // Fails when refusal shows in only one place, such as use offered but the food kept,
            // or food gone without being offered.
            Assert.Equal(eaten, offered);
            return eaten;
        }

        [Theory]
        [InlineData("Hat_Crab", true)]
        [InlineData("Hat_Beanie", false)]
        public void TechPriestCannotConsumeButItsToolsWork(string hat, bool refused)
        {
            // Hat_Crab rows expect every consumable refused; Hat_Beanie rows expect normal eating.
            Character ch = SpawnLocal(hat, inAirport: true);
            Assert.Equal(!refused, Eat(ch, "Granola Bar"));
            Assert.Equal(!refused, Eat(ch, "FirstAidKit"));

            Item kit = Take(ch, "Cure-All");
            // Cure-All is driven through ConsumeDelayed directly rather than by pressing, then
            // Consume is called with this character's view ID.
            kit.StartCoroutine(kit.ConsumeDelayed());
            Engine.Step(0.02f);
            // Unity's == makes a destroyed object equal null, so Consume runs only if the delayed
            // consume left the item alive.
            if (kit != null) kit.Consume(ch.photonView.ViewID);
            Assert.Equal(refused, !ch.player.itemSlots[2].IsEmpty());

            // A tool still works for both hats: the ChainShooter finishes its cast after a second
            // of held use.
            Item tool = Take(ch, "ChainShooter");
            Press(ch, 1f, release: false);
            Assert.True(tool.finishedCast);
        }

        [Theory]
        [InlineData("Hat_Crab", true)]
        [InlineData("Hat_Beanie", false)]
        public void TechPriestGetsNoBoostNoHungerReliefAndNoWeight(string hat, bool refused)
        {
            Character ch = SpawnLocal(hat, inAirport: true);
            CharacterAfflictions aff = ch.refs.afflictions;
            Hurt(ch);
            // All boosts at once: 0.5 extra stamina, a 2x move-speed affliction, infinite stamina,
            // heal-all, 0.3 off hunger and weight set to 0.3.
            ch.AddExtraStamina(0.5f);
            aff.AddAffliction(new Affliction_FasterBoi { moveSpeedMod = 2f, totalTime = 5f });
            aff.AddAffliction(new Affliction_InfiniteStamina(5f));
            aff.AddAffliction(new Affliction_HealAll());
            aff.SubtractStatus(Hunger, 0.3f);
            aff.SetStatus(Weight, 0.3f);
            Engine.Step(0.02f);

            // Worked values: the refused hat keeps hunger 0.5, injury 0.5, modifier 1 and no
            // weight; the control gets hunger 0.5 - 0.3 = 0.2, injury 0, modifier 2 and weight
            // 0.3.
            Assert.Equal(refused ? 0f : 0.5f, ch.data.extraStamina);
            Assert.Equal(refused ? 1f : 2f, ch.refs.movement.movementModifier);
            Assert.Equal(!refused, ch.infiniteStam);
            Assert.Equal(refused ? 0.5f : 0f, aff.GetCurrentStatus(Injury));
            Assert.Equal(refused ? 0.5f : 0.2f, aff.GetCurrentStatus(Hunger), 3);
            Assert.Equal(refused ? 0f : 0.3f, aff.GetCurrentStatus(Weight), 3);
        }

        [Theory]
        [InlineData("Hat_Crab", "Granola Bar", false)]
        [InlineData("Hat_Crab", "FirstAidKit", false)]
        [InlineData("Hat_Midsummer", "Granola Bar", false)]
        [InlineData("Hat_Midsummer", "Shroomberry_Red", true)]
        [InlineData("Hat_Beanie", "Granola Bar", true)]
        public void TechPriestAndGobelinRefuseToBeFedWhatTheirClassRefuses(string targetHat, string food, bool fed)
        {
            // The feeder is a Hat_Beanie in all rows; only the target's hat and the food vary.
            Character feeder = SpawnLocal("Hat_Beanie", inAirport: true);
            Character target = SpawnRemote(targetHat, 2);
            Hurt(target);
            Take(feeder, food);
            // The interaction target is set by hand so the feeder's secondary use is aimed at the
            // remote character.
            Interaction.instance.bestCharacter = target.GetComponent<CharacterInteractible>();
            Press(feeder, 1f, secondary: true, release: false);

            // A refused food must neither relieve the target nor leave the feeder's slot 2.
            Assert.Equal(fed, Relieved(target));
            Assert.Equal(fed, feeder.player.itemSlots[2].IsEmpty());
        }

        [Theory]
        [InlineData("Hat_Midsummer", "Granola Bar", false)]
        [InlineData("Hat_Midsummer", "Shroomberry_Red", true)]
        [InlineData("Hat_Beanie", "Granola Bar", true)]
        public void GobelinRefusesPackagedFoodAndEatsNaturalFood(string hat, string food, bool eaten)
        {
            Character ch = SpawnLocal(hat, inAirport: true);
            // Eat also asserts that a refused food was not offered for use.
            Assert.Equal(eaten, Eat(ch, food));
        }

        [Fact]
        public void GobelinBlowgunChargesWhileHeldAndFiresOnFullCharge()
        {
            // Not in the airport; after 1 s slot 0 holds the blowgun, which is equipped and
            // checked by item ID.
            Character ch = SpawnLocal("Hat_Midsummer");
            Engine.Run(1f);
            ch.refs.items.EquipSlot(Optionable<byte>.Some(0));
            Item gun = ch.data.currentItem;
            Assert.Equal(GameWorld.BlowgunID, gun.itemID);
            var dart = gun.GetComponent<Action_RaycastDart>();

            // Half a second held is short of full charge: no shot and no curse.
            Press(ch, 0.5f);
            Assert.Equal(0, dart.shotsFired);
            Assert.Equal(0f, ch.refs.afflictions.GetCurrentStatus(Curse));

            // 1.1 s reaches full charge: one shot and 0.05 curse.
            Press(ch, 1.1f);
            Assert.Equal(1, dart.shotsFired);
            Assert.Equal(0.05f, ch.refs.afflictions.GetCurrentStatus(Curse), 3);

            // With a Beanie the blowgun is handled like any item: two more full shots leave slot 0
            // filled and the third empties it.
            PutOnHat(ch, "Hat_Beanie");
            Engine.Step(0.02f);
            for (int i = 0; i < 2; i++) Press(ch, 1.1f);
            Assert.False(ch.player.itemSlots[0].IsEmpty());
            Press(ch, 1.1f);
            Assert.True(ch.player.itemSlots[0].IsEmpty());
        }

        [Theory]
        [InlineData("Hat_Midsummer", true)]
        [InlineData("Hat_Beanie", false)]
        public void OnlyAGobelinKeepsItsBlowgunAndOwnsJustOne(string hat, bool kept)
        {
            Character ch = SpawnLocal(hat, inAirport: true);
            ItemSlot slot = ch.player.itemSlots[0];
            // A bare handler with a new Backpack gives StashInBackpack somewhere to stash without
            // a world backpack.
            var pack = new GameObject("Pack").AddComponent<CharacterBackpackHandler>();
            pack.backpack = new GameObject("Backpack").AddComponent<Backpack>();
            var ways = new Action[]
            {
                () => { for (int i = 0; i < 3; i++) Press(ch, 1.1f); },
                () => ch.data.currentItem.Consume(ch.photonView.ViewID),
                () => ch.data.currentItem.StartCoroutine(ch.data.currentItem.ConsumeDelayed()),
                () => ch.refs.items.DropItemRpc(0),
                () => ch.refs.items.DestroyHeldItemRpc(),
                () => ch.player.RPCRemoveItemFromSlot(0),
                () => pack.StashInBackpack(ch, 0),
            };
            // Every way of losing a held item is tried in turn; slot 0 is refilled only when the
            // previous way emptied it.
            foreach (Action way in ways)
            {
                // The prefab taken here is the one the final count matches by the blowgun's item
                // ID.
                if (slot.IsEmpty()) Take(ch, "HealingDart Variant", 0);
                way();
                Engine.Step(0.02f);
                // Kept means the slot is still filled and an item is still in hand.
                Assert.Equal(kept, !slot.IsEmpty() && ch.data.currentItem != null);
            }

            if (slot.IsEmpty()) Take(ch, "HealingDart Variant", 0);
            // Picks up a second copy from the world: a Gobelin ends with one blowgun, the Beanie
            // with two.
            UnityEngine.Object.Instantiate(GameWorld.Prefab("HealingDart Variant")).Interact(ch);
            Assert.Equal(kept ? 1 : 2, ch.player.itemSlots.Count(s => s.prefab?.itemID == GameWorld.BlowgunID));
        }

        [Fact]
        public void GobelinSizeHalvesGobelinsLocalOrRemoteByHatOrReportedClass()
        {
            // Three ways to count as a Gobelin: local Midsummer hat, remote FlowerCrown hat, or a
            // remote Beanie whose class is reported over RPC for actor 3; actor 4 is the control.
            Character local = SpawnLocal("Hat_Midsummer", inAirport: true);
            Character byHat = SpawnRemote("Hat_FlowerCrown", 2);
            Character reported = SpawnRemote("Hat_Beanie", 3);
            Character other = SpawnRemote("Hat_Beanie", 4);
            PhotonView view = reported.GetComponent<ClassModNetwork>().photonView;
            view.RPC("RPC_SyncClassActivation", RpcTarget.All, "Gobelin", 3);
            // Half a second lets the size change land before localScale.x is read.
            Engine.Run(0.5f);
            Assert.Equal(new[] { 0.5f, 0.5f, 0.5f, 1f }, new[] { local, byHat, reported, other }.Select(c => c.transform.localScale.x));

            // Reporting another class for the same actor brings it back to full size.
            view.RPC("RPC_SyncClassActivation", RpcTarget.All, "Scout", 3);
            Engine.Run(0.5f);
            Assert.Equal(1f, reported.transform.localScale.x);
        }

        [Theory]
        [InlineData("Hat_Midsummer", true)]
        [InlineData("Hat_Beanie", false)]
        public void GobelinRefusesChaosConfusionSporesAndZombieBite(string hat, bool immune)
        {
            Character ch = SpawnLocal(hat, inAirport: true);
            CharacterAfflictions aff = ch.refs.afflictions;
            // Growth is measured from the starting count, so afflictions the spawn already has
            // don't matter.
            int before = aff.afflictionList.Count;
            foreach (Affliction a in new Affliction[] { new Affliction_Chaos(), new Affliction_Confusion(), new Affliction_Spores(), new Affliction_ZombieBite() })
                aff.AddAffliction(a);
            Assert.Equal(immune ? 0 : 4, aff.afflictionList.Count - before);

            // Spores is checked three ways: AddStatus, a direct array write read back through
            // GetCurrentStatus, and the stored array value after a step.
            aff.AddStatus(Spores, 0.3f);
            Assert.Equal(immune ? 0f : 0.3f, aff.GetCurrentStatus(Spores), 3);
            aff.currentStatuses[(int)Spores] = 0.4f;
            Assert.Equal(immune ? 0f : 0.4f, aff.GetCurrentStatus(Spores), 3);
            Engine.Step(0.02f);
            Assert.Equal(immune ? 0f : 0.4f, aff.currentStatuses[(int)Spores], 3);
        }

        [Theory]
        [InlineData("Hat_Mushroom", true)]
        [InlineData("Hat_Beanie", false)]
        public void MushroomancerIsImmuneToPoison(string hat, bool immune)
        {
            Character ch = SpawnLocal(hat, inAirport: true);
            CharacterAfflictions aff = ch.refs.afflictions;
            // Both the affliction object and the AddPoisonOverTime helper are tried; only the
            // control ends with two entries.
            aff.AddAffliction(new Affliction_PoisonOverTime(5f, 0f, 0.2f));
            aff.AddPoisonOverTime(5f, 0f, 0.2f);
            Assert.Equal(immune ? 0 : 2, aff.afflictionList.OfType<Affliction_PoisonOverTime>().Count());

            aff.AddStatus(Poison, 0.1f);
            Engine.Run(0.5f);
            Assert.Equal(immune, aff.GetCurrentStatus(Poison) == 0f);
            // A direct write is read back at once and after a step to check both the getter and
            // the stored value.
            aff.currentStatuses[(int)Poison] = 0.4f;
            Assert.Equal(immune, aff.GetCurrentStatus(Poison) == 0f);
            Engine.Step(0.02f);
            Assert.Equal(immune, aff.currentStatuses[(int)Poison] == 0f);
        }

        [Fact]
        public void MushroomancerGetsAFungusWhenStaminaDropsFromHighToEmpty()
        {
            Character ch = SpawnLocal("Hat_Mushroom");
            CharacterAfflictions aff = ch.refs.afflictions;
            // Fungus items present as objects in the scene, found by name prefix.
            Item[] Dropped() => UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None)
                .Where(i => Fungi.Any(f => i.name.StartsWith(f))).ToArray();
            // Holds stamina at 1 for highFor seconds, then drops it to 0 and waits half a second.
            void Drop(float highFor)
            {
                ch.data.currentStamina = 1f;
                Engine.Run(highFor);
                ch.data.currentStamina = 0f;
                Engine.Run(0.5f);
            }

            // After 14 s every slot is filled, so the first fungus lands on the ground 0.5 to 1
            // unit away, with 0.02 curse.
            Engine.Run(14f);
            Assert.DoesNotContain(ch.player.itemSlots, s => s.IsEmpty());
            Drop(0.2f);
            Assert.Equal(0.02f, aff.GetCurrentStatus(Curse), 3);
            Assert.InRange(Vector3.Distance(Assert.Single(Dropped()).transform.position, ch.transform.position), 0.5f, 1f);

            // A second drop after only 0.3 s high changes nothing: curse stays 0.02 and one fungus
            // is on the ground.
            Drop(0.3f);
            Assert.Equal(0.02f, aff.GetCurrentStatus(Curse), 3);
            Assert.Single(Dropped());

            // With slot 0 emptied and 2.5 s high, curse rises to 0.04 and a fungus fills slot 0.
            ch.player.itemSlots[0].EmptyOut();
            Drop(2.5f);
            Assert.Equal(0.04f, aff.GetCurrentStatus(Curse), 3);
            Assert.Contains(ch.player.itemSlots[0].GetPrefabName(), Fungi);

            // In a room whose master client is another player, a further drop puts a second fungus
            // on the ground.
            PhotonNetwork.InRoom = true;
            PhotonNetwork.MasterClient = new Photon.Realtime.Player(2);
            Drop(2.5f);
            Assert.Equal(2, Dropped().Length);
        }
    }
}
