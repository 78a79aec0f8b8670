/*
 * Checks the Wolf and Cook classes end to end by driving the simulated engine. By day the Wolf's
 * aura lowers nearby players' injury and at night raises it; the class also changes climb and
 * sprint speed and shows rings and a Day/Night HUD line, and all of this stops when the hat comes
 * off. The Wolf cannot take a backpack and can eat other players only at night. The Cook refuses
 * raw food, gains stamina from cooked food and picks up a placed stove with G. AbilityHost gives
 * the tests other players, held items, use input, HUD lookup and key presses.
 */
using System;
using System.Linq;
using PeakClassMod.Handlers;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;
using Zorro.Core;
using S = CharacterAfflictions.STATUSTYPE;

namespace PeakClassMod.Tests
{
    /// <summary>Host with what the ability tests share: other players, held items, use input.</summary>
    public abstract class AbilityHost : Host
    {
        /// <summary>Another player's character; its first frames run with the next SpawnLocal or Run.</summary>
        protected static Character SpawnOther(int actor, string hat, Vector3 position)
        {
            // A new Photon player object is built from the actor number on each call, and the
            // tests pass a different number for each character they spawn.
            return GameWorld.SpawnCharacter(new Photon.Realtime.Player(actor), hat, position);
        }

        /// <summary>Puts the named item into a free slot and takes it in hand.</summary>
        protected static Item Hold(Character ch, string itemName, int cooked = 0)
        {
            // A fresh Guid gives each held item its own instance data.
            var data = new ItemInstanceData(Guid.NewGuid());
            // The cooked entry is only registered for a positive count, so cooked: 0 leaves it
            // absent; that is how raw Meat is made for the Cook tests.
            if (cooked > 0) data.RegisterEntry(DataEntryKey.CookedAmount, new IntItemData { Value = cooked });
            // Fails the test at once if no slot is free, rather than equipping nothing; the out
            // slot is the one that was filled.
            Assert.True(ch.player.AddItem(GameWorld.Prefab(itemName).itemID, data, out ItemSlot slot));
            ch.refs.items.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
            // After EquipSlot the character's current item is the one just added, so callers can
            // query it directly.
            return ch.data.currentItem;
        }

        /// <summary>Presses and holds the use button (primary or secondary) for a second.</summary>
        protected static void Use(bool secondary, params Character[] users)
        {
            foreach (var ch in users)
            {
                // Both the was-pressed and is-pressed flags are set, so the frames see a fresh
                // press followed by a held button.
                if (secondary) ch.input.useSecondaryWasPressed = ch.input.useSecondaryIsPressed = true;
                else ch.input.usePrimaryWasPressed = ch.input.usePrimaryIsPressed = true;
            }
            Engine.Run(1f);
            // Only the is-pressed flags are cleared, for both buttons whichever was pressed, which
            // ends the hold for every user together.
            foreach (var ch in users) ch.input.usePrimaryIsPressed = ch.input.useSecondaryIsPressed = false;
        }

        /// <summary>The HUD text of that object name, shown or hidden.</summary>
        protected static TextMeshProUGUI Hud(string objectName)
        {
            // Inactive objects are included so hidden HUD texts can be checked too; Single fails
            // if no text or more than one text has that name.
            return UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Single(t => t.gameObject.name == objectName);
        }

        protected static void Press(KeyCode key)
        {
            // One Step right after the press lets a single frame see the key.
            Input.Press(key);
            Engine.Step();
        }
    }

    public class ClassAbilityTests : AbilityHost
    {
        [Fact]
        public void WolfAuraHealsByDayHurtsByNightAndEndsWithTheClass()
        {
            // Makes the local player master client of a room before any character exists.
            PhotonNetwork.InRoom = true;
            PhotonNetwork.MasterClient = PhotonNetwork.LocalPlayer;
            // near is 3 m away, plain 4 m and far 30 m; far is the control that stays outside the
            // aura.
            Character near = SpawnOther(2, "Hat_Beanie", new Vector3(3f, 0f, 0f));
            Character plain = SpawnOther(3, "Hat_Beanie", new Vector3(0f, 0f, 4f));
            Character far = SpawnOther(4, "Hat_Beanie", new Vector3(30f, 0f, 0f));
            // All three start at 0.5 injury so that each tick shows as a 0.025 step either way.
            foreach (var c in new[] { near, plain, far }) c.refs.afflictions.SetStatus(S.Injury, 0.5f);
            Character wolf = SpawnLocal("Hat_WolfEars");
            // Removing plain's network component shows the night aura still reaches a player
            // without it: plain's injury rises to 0.525 all the same.
            UnityEngine.Object.Destroy(plain.GetComponent<ClassModNetwork>());
            // Wolf hunger starts at 0.5 so the night drain to 0.4 can be measured.
            wolf.refs.afflictions.SetStatus(S.Hunger, 0.5f);
            var climbing = wolf.refs.climbing;
            var movement = wolf.refs.movement;

            // First tick at once, by day: heal around, climb faster.
            Assert.Equal(0.475f, Status(near, S.Injury), 3);
            // far at 30 m is untouched, while near has already been healed once from 0.5 to 0.475.
            Assert.Equal(0.5f, Status(far, S.Injury), 3);
            // By day the Wolf climbs at 1.3 while sprint stays at the plain 2; at night this flips
            // to climb 1 and sprint 2.6.
            Assert.Equal(1.3f, climbing.climbSpeed, 3);
            Assert.Equal(2f, movement.sprintMultiplier, 3);
            Assert.Equal("Day", Hud("TimeText").text);

            // One second of night moves near from its day value of 0.475 to 0.525, which is 0.05
            // higher.
            DayNightManager.instance.timeOfDay = "night";
            Engine.Run(1f);
            Assert.Equal(0.525f, Status(near, S.Injury), 3);
            Assert.Equal(0.525f, Status(plain, S.Injury), 3);
            Assert.Equal(0.5f, Status(far, S.Injury), 3);
            // The night also costs the Wolf itself 0.1 hunger, from 0.5 down to 0.4.
            Assert.Equal(0.4f, Status(wolf, S.Hunger), 3);
            Assert.Equal(1f, climbing.climbSpeed, 3);
            Assert.Equal(2.6f, movement.sprintMultiplier, 3);
            Assert.Equal("Night", Hud("TimeText").text);
            // Exactly three ring renderers exist and all are drawn while the class is active.
            var rings = UnityEngine.Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None);
            Assert.Equal(3, rings.Length);
            Assert.All(rings, r => Assert.True(r.enabled));

            // Taking off the wolf ears ends the class: speeds return to 1 and 2, the same rings
            // are disabled rather than destroyed, and the time line is hidden.
            PutOnHat(wolf, "Hat_Beanie");
            Engine.Run(1f);
            Assert.Equal(1f, climbing.climbSpeed, 3);
            Assert.Equal(2f, movement.sprintMultiplier, 3);
            Assert.All(rings, r => Assert.False(r.enabled));
            Assert.False(Hud("TimeText").gameObject.activeSelf);
            // Injury stays at 0.525 after a further second, so no tick runs once the class is
            // gone.
            Assert.Equal(0.525f, Status(near, S.Injury), 3);
        }

        [Fact]
        public void WolfHasNoBackpackAndEatsOtherPlayersOnlyAtNight()
        {
            Character other = SpawnOther(2, "Hat_Beanie", new Vector3(2f, 0f, 0f));
            Character wolf = SpawnLocal("Hat_WolfEars");
            var wolfPack = UnityEngine.Object.Instantiate((Backpack)GameWorld.Prefab("Backpack"));
            var otherPack = UnityEngine.Object.Instantiate((Backpack)GameWorld.Prefab("Backpack"));
            // The Wolf's own Interact and Wear leave the pack unopened and its backpack slot
            // empty; the other player doing the same is the control.
            wolfPack.Interact(wolf);
            wolfPack.Wear(wolf);
            otherPack.Interact(other);
            otherPack.Wear(other);
            Assert.Null(wolfPack.openedBy);
            Assert.True(wolf.player.backpackSlot.IsEmpty());
            Assert.Same(other, otherPack.openedBy);
            Assert.False(other.player.backpackSlot.IsEmpty());

            var target = other.GetComponent<CharacterInteractible>();
            var names = new GameObject("UIPlayerNames").AddComponent<UIPlayerNames>();
            var looks = other.refs.customization;
            // By day none of the three eating checks passes, and finishing the cast leaves eatenBy
            // unset.
            Assert.False(target.IsCannibal() || target.IsPrimaryInteractible(wolf) || names.CanCannibalize(other));
            target.Interact_CastFinished(wolf);
            Assert.Null(target.eatenBy);

            // A tenth of a second of night is enough to mark the other player as edible.
            DayNightManager.instance.timeOfDay = "night";
            Engine.Run(0.1f);
            Assert.True(looks.isCannibalizable);
            Assert.True(target.IsCannibal() && target.IsPrimaryInteractible(wolf) && target.IsConstantlyInteractable(wolf));
            Assert.True(names.CanCannibalize(other));
            // Even after BecomeHuman, isChicken stays true while it is night.
            looks.BecomeHuman();
            Assert.True(looks.isChicken);
            target.Interact_CastFinished(wolf);
            Assert.Same(wolf, target.eatenBy);

            // Switching back to day clears the chicken look and all eating checks again.
            DayNightManager.instance.timeOfDay = "day";
            Engine.Run(0.1f);
            Assert.False(looks.isChicken);
            Assert.False(target.IsCannibal() || names.CanCannibalize(other));
        }

        [Fact]
        public void CookRefusesRawFoodAndGainsStaminaFromCookedFood()
        {
            Character other = SpawnOther(2, "Hat_Beanie", new Vector3(2f, 0f, 0f));
            // Spawning in the airport keeps start items out of the slots, as the start-item tests
            // show, so Hold has free slots.
            Character cook = SpawnLocal("Hat_Chef", inAirport: true);
            // Both characters start at 0.4 hunger and 0.3 stamina, holding raw Meat, so the Cook
            // and a plain player can be compared.
            foreach (var c in new[] { cook, other })
            {
                c.refs.afflictions.SetStatus(S.Hunger, 0.4f);
                c.data.currentStamina = 0.3f;
                Hold(c, "Meat");
            }
            // The Cook keeps the raw meat and its hunger stays at 0.4, while the other player eats
            // it and drops from 0.4 to 0.1.
            Use(false, cook, other);
            Assert.NotNull(cook.data.currentItem);
            Assert.Equal(0.4f, Status(cook, S.Hunger), 3);
            Assert.Null(other.data.currentItem);
            Assert.Equal(0.1f, Status(other, S.Hunger), 3);

            // Meat with a cooked count of 1 is given to both, replacing what each holds in hand.
            Hold(cook, "Meat", cooked: 1);
            Hold(other, "Meat", cooked: 1);
            Use(false, cook, other);
            Assert.Null(cook.data.currentItem);
            // The Cook now eats: hunger 0.4 to 0.1, stamina 0.3 to 0.55 and 0.25 extra stamina;
            // the other player's stamina is unchanged.
            Assert.Equal(0.1f, Status(cook, S.Hunger), 3);
            Assert.Equal(0.55f, cook.data.currentStamina, 3);
            Assert.Equal(0.25f, cook.data.extraStamina, 3);
            Assert.Equal(0.3f, other.data.currentStamina, 3);
            Assert.Equal(0f, other.data.extraStamina, 3);
        }

        /// <summary>
        /// Raw Meat and Apple Berry cannot be used by the Cook, while Meat cooked twice, Granola
        /// Bar and FirstAidKit can.
        /// </summary>
        [Theory]
        [InlineData("Meat", 0, false)]
        [InlineData("Meat", 2, true)]
        [InlineData("Apple Berry", 0, false)]
        [InlineData("Granola Bar", 0, true)]
        [InlineData("FirstAidKit", 0, true)]
        public void CookMayUseOnlyWhatIsNotRawFood(string itemName, int cooked, bool usable)
        {
            Character cook = SpawnLocal("Hat_Chef", inAirport: true);
            Assert.Equal(usable, Hold(cook, itemName, cooked).CanUsePrimary());
        }

        [Fact]
        public void CookPicksUpALookedAtStoveWithGUnlessTheInventoryIsFull()
        {
            PhotonNetwork.InRoom = true;
            PhotonNetwork.MasterClient = PhotonNetwork.LocalPlayer;
            Character cook = SpawnLocal("Hat_Chef");
            // Outside the airport, two seconds are enough for the start items to arrive, with the
            // portable stove in slot 0.
            Engine.Run(2f);
            Assert.Equal("portablestovetopitem", cook.player.itemSlots[0].GetPrefabName());
            // A campfire copy placed 2 m ahead shows that other cooking objects do not bring up
            // the stove prompt.
            var campfire = new GameObject("Campfire");
            campfire.AddComponent<Campfire>();
            campfire.AddComponent<Collider>();
            GameObject spawnedCampfire = UnityEngine.Object.Instantiate(campfire, new Vector3(0f, 0f, 2f), Quaternion.identity);
            Engine.Step();
            Assert.False(Hud("CookStovePromptUI").gameObject.activeSelf);
            UnityEngine.Object.Destroy(spawnedCampfire);
            // With the stove in slot 0, the compass and lantern fill slots 1 and 2, so the
            // inventory is full.
            cook.player.AddItem(GameWorld.Prefab("Compass").itemID, null, out _);
            cook.player.AddItem(GameWorld.Prefab("Lantern").itemID, null, out _);
            // The placed stove is owned by player 2, so pickup must also work on another player's
            // stove.
            GameObject stove = PhotonNetwork.Instantiate("PortableStoveTopPlaced", new Vector3(0f, 0f, 2f), Quaternion.identity);
            stove.GetComponent<PhotonView>().Owner = new Photon.Realtime.Player(2);
            Engine.Step();
            var prompt = Hud("CookStovePromptUI");
            Assert.True(prompt.gameObject.activeSelf);
            Assert.Contains("INVENTORY FULL", prompt.text);
            // With a full inventory, G leaves the stove alive in the world and slot 2 still holds
            // the lantern.
            Press(KeyCode.G);
            Assert.True(stove);
            Assert.Equal("Lantern", cook.player.itemSlots[2].GetPrefabName());

            // Freeing slot 2 changes the prompt on the next step, and G then takes the stove into
            // that slot, destroys the placed one and hides the prompt.
            cook.player.EmptySlot(Optionable<byte>.Some(2));
            Engine.Step();
            Assert.Contains("PICK UP STOVE", prompt.text);
            Press(KeyCode.G);
            Assert.False(stove);
            Assert.Equal("portablestovetopitem", cook.player.itemSlots[2].GetPrefabName());
            Assert.False(prompt.gameObject.activeSelf);
        }
    }
}
