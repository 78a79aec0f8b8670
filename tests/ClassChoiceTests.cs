/*
 * Checks how the worn hat chooses the class and what follows from it: the class name and its
 * single active flag, a curse floor that is lifted again exactly on switching, and other players
 * learning the class through ClassModNetwork. It also covers start items, handed out once per run
 * or requested from the master client, and the class HUD badge, pause-menu card and lobby sign.
 * Each test spawns characters through GameWorld and advances the simulated engine with Engine.Step
 * or Engine.Run before reading state. A few also check inventory sync redraws and the F8 key.
 */
using System.Linq;
using PeakClassMod.Handlers;
using PeakClassMod.Utils;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace PeakClassMod.Tests
{
    public class ClassChoiceTests : Host
    {
        /// <summary>
        /// Reads the stored curse entry straight from the status array.
        /// </summary>
        private static float Curse(Character ch) => ch.refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Curse];

        /// <summary>
        /// Gives the prefab name of each slot in order; an empty slot shows as "", as in the
        /// expected arrays.
        /// </summary>
        private static string[] Slots(Character ch) => ch.player.itemSlots.Select(s => s.GetPrefabName()).ToArray();

        /// <summary>
        /// Several hats can share one class, for example Hat_Chef and Hat_Cook both give Cook, and
        /// hats without a class give "None".
        /// </summary>
        [Theory]
        [InlineData("Hat_Scoutmaster", "Scout")]
        [InlineData("Hat_Medic", "Medic")]
        [InlineData("Hat_Crab", "Tech-Priest")]
        [InlineData("Hat_Mushroom", "Mushroomancer")]
        [InlineData("Hat_Propeller", "GreatEpee")]
        [InlineData("Hat_NinjaHeadband", "Rogue")]
        [InlineData("Hat_Headband", "Rogue")]
        [InlineData("Hat_Bandana", "General")]
        [InlineData("Hat_Captain", "General")]
        [InlineData("Hat_Astronaut", "Astronaut")]
        [InlineData("Hat_Midsummer", "Gobelin")]
        [InlineData("Hat_FlowerCrown", "Gobelin")]
        [InlineData("Hat_Gobelin", "Gobelin")]
        [InlineData("Hat_WolfEars", "Wolf")]
        [InlineData("Hat_Chef", "Cook")]
        [InlineData("Hat_Cook", "Cook")]
        [InlineData("Hat_Jester", "Jester")]
        [InlineData("Hat_Clown", "Jester")]
        [InlineData("Hat_Plague", "Plague")]
        [InlineData("Hat_Beanie", "None")]
        [InlineData("Hat_Blank", "None")]
        public void HatWornGivesItsClass(string hat, string expected)
        {
            SpawnLocal(hat);

            Assert.Equal(expected, PeakClassModPlugin.currentClass);
            // Exactly one of the 13 flags may be true for a class hat and none for "None"; for
            // example, Hat_Headband sets only IsRogueActive.
            int flags = new[]
            {
                ClassManager.IsScoutActive(), ClassManager.IsMedicActive(), ClassManager.IsTechPriestActive(),
                ClassManager.IsMushroomancerActive(), ClassManager.IsGreatEpeeActive(), ClassManager.IsRogueActive(),
                ClassManager.IsGeneralActive(), ClassManager.IsAstronautActive(), ClassManager.IsGobelinActive(),
                ClassManager.IsWolfActive(), ClassManager.IsCookActive(), ClassManager.IsJesterActive(), ClassManager.IsPlagueActive()
            }.Count(f => f);
            Assert.Equal(expected == "None" ? 0 : 1, flags);
        }

        [Theory]
        [InlineData("Hat_Medic", 0.15f)]
        [InlineData("Hat_Bandana", 0.35f)]
        public void ClassCurseFloorIsTakenBackExactlyOnSwitch(string hat, float floor)
        {
            // Curse starts at 0.05, below both floors, so putting on the hat must raise it: 0.15
            // for Medic and 0.35 for the Bandana's General.
            Character ch = SpawnLocal("Hat_Beanie");
            ch.refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Curse] = 0.05f;

            PutOnHat(ch, hat);
            Assert.Equal(floor, Curse(ch), 4);

            // Switching back to a classless hat must restore exactly 0.05, neither keeping the
            // floor nor dropping to 0.
            PutOnHat(ch, "Hat_Beanie");
            Assert.Equal("None", PeakClassModPlugin.currentClass);
            Assert.Equal(0.05f, Curse(ch), 4);
        }

        [Fact]
        public void HatChangeInGameReappliesClassAtOnce()
        {
            Character ch = SpawnLocal("Hat_Medic");

            // Changing the hat mid-game switches the class with no extra engine step and records
            // the new hat as the last local one.
            PutOnHat(ch, "Hat_Crab");

            Assert.Equal("Tech-Priest", PeakClassModPlugin.currentClass);
            Assert.Equal("Hat_Crab", HatUtils.GetLastLocalHatName());
        }

        [Fact]
        public void ClassIsSeenByOtherPlayersUntilThePlayerLeaves()
        {
            var other = new Photon.Realtime.Player(2, "Other");
            Character ch = SpawnLocal("Hat_WolfEars");
            // Outside a room the wolf ears still report "None" for other players.
            Assert.Equal("None", ClassModNetwork.GetPlayerClass(ch));

            // Once in a room as master, with a second player present, a hat switch is reported as
            // the new class, Cook.
            PhotonNetwork.InRoom = true;
            PhotonNetwork.MasterClient = PhotonNetwork.LocalPlayer;
            GameWorld.SpawnCharacter(other, "Hat_Beanie", Vector3.one);
            PutOnHat(ch, "Hat_Chef");
            Assert.Equal("Cook", ClassModNetwork.GetPlayerClass(ch));

            // When the local player leaves, its character reports "None" again.
            PhotonNetwork.RemovePlayer(PhotonNetwork.LocalPlayer);
            Assert.Equal("None", ClassModNetwork.GetPlayerClass(ch));
        }

        [Theory]
        [InlineData("Hat_Medic", "FirstAidKit", "Cure-All")]
        [InlineData("Hat_FlowerCrown", "HealingDart Variant", "MagicBean")]
        [InlineData("Hat_Headband", "RopeSpool", "RopeSpool")]
        public void StartItemsAreGivenOnceAfterTheRunStarts(string hat, string first, string second)
        {
            // In the airport nothing is handed out, even after three seconds.
            Character ch = GameWorld.SpawnCharacter(PhotonNetwork.LocalPlayer, hat, Vector3.zero, inAirport: true);
            Engine.Run(3f);
            Assert.All(ch.player.itemSlots, s => Assert.True(s.IsEmpty()));

            // StartRun is called twice, yet each class gets its two items only once, for example
            // FirstAidKit and Cure-All for Medic, with the third slot left empty.
            RunManager.Instance.StartRun();
            Engine.Run(3f);
            RunManager.Instance.StartRun();
            Engine.Run(3f);

            Assert.Equal(new[] { first, second, "" }, Slots(ch));
        }

        [Fact]
        public void ClientAsksTheMasterForItsStartItems()
        {
            var master = new Photon.Realtime.Player(2, "Master");
            // A remote player is master here, so the local client cannot hand out items itself.
            PhotonNetwork.InRoom = true;
            PhotonNetwork.MasterClient = master;
            Character masterCh = GameWorld.SpawnCharacter(master, "Hat_Beanie", Vector3.one);
            Engine.Run(0.1f);
            // The master's own class sync, as "None", runs before the local client spawns.
            masterCh.GetComponent<ClassModNetwork>().RPC_SyncClassActivation("None", master.ActorNumber);
            Character ch = GameWorld.SpawnCharacter(PhotonNetwork.LocalPlayer, "Hat_NinjaHeadband", Vector3.zero);

            // With no StartRun call, the Ninja headband client still receives its two rope spools
            // within three seconds, while the master's slots stay empty.
            Engine.Run(3f);

            Assert.Equal(new[] { "RopeSpool", "RopeSpool", "" }, Slots(ch));
            Assert.All(masterCh.player.itemSlots, s => Assert.True(s.IsEmpty()));
        }

        [Fact]
        public void InventorySyncRedrawsTheItemBarForTheOwnPlayerOnly()
        {
            Character ch = SpawnLocal("Hat_Beanie");
            Character other = GameWorld.SpawnCharacter(new Photon.Realtime.Player(2), "Hat_Beanie", Vector3.one);
            // One serialized snapshot of the local inventory is fed to both players, so only the
            // receiver differs.
            byte[] data = IBinarySerializable.ToManagedArray(new InventorySyncData(ch.player.itemSlots, ch.player.backpackSlot, ch.player.tempFullSlot));
            int before = GUIManager.instance.itemsRedrawn;

            // Syncing into another player's inventory leaves the redraw counter alone, while the
            // own player's sync adds exactly one redraw.
            other.player.SyncInventoryRPC(data, true);
            Assert.Equal(before, GUIManager.instance.itemsRedrawn);
            ch.player.SyncInventoryRPC(data, true);
            Assert.Equal(before + 1, GUIManager.instance.itemsRedrawn);
        }

        [Fact]
        public void F8EmptiesTheTemporaryFullSlot()
        {
            Character ch = SpawnLocal("Hat_Beanie");
            // A compass in the temporary full slot is what F8 must clear within one step.
            ch.player.tempFullSlot.SetItem(GameWorld.Prefab("Compass"), null);

            Input.Press(KeyCode.F8);
            Engine.Step();

            Assert.True(ch.player.tempFullSlot.IsEmpty());
        }

        [Fact]
        public void HudShowsBadgeWhilePlayingAndCardInPauseMenu()
        {
            GameObject page = GUIManager.instance.pauseMenuMainPage;
            // The pause page is missing while the character spawns and is restored afterwards, so
            // the card must still end up under it once it is back.
            GUIManager.instance.pauseMenuMainPage = null;
            Character ch = SpawnLocal("Hat_Medic");
            GUIManager.instance.pauseMenuMainPage = page;
            Engine.Step();
            ClassInfo medic = ClassInfoCatalog.GetById("Medic");
            // The badge is looked up by its full path under the HUD canvas.
            GameObject badge = GameObject.Find("GAME/GUIManager/Canvas_HUD/ClassBadgeHUD");
            Assert.True(badge.activeSelf);
            Assert.Contains(medic.DisplayName, string.Join("|", badge.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text)));

            // In the pause menu the badge is hidden and the card shows, carrying the class's first
            // detailed line.
            GUIManager.InPauseMenu = true;
            GUIManager.instance.pauseMenuMainPage.SetActive(true);
            Engine.Step();
            GameObject card = GUIManager.instance.pauseMenuMainPage.transform.Find("ClassPauseCard").gameObject;
            Assert.False(badge.activeSelf);
            Assert.True(card.activeSelf);
            string cardText = string.Join("|", card.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text));
            Assert.Contains(medic.DetailedLines[0], cardText);

            // A dead character hides the card, and so does a classless hat; the badge is then
            // hidden as well.
            ch.data.dead = true;
            Engine.Step();
            Assert.False(card.activeSelf);
            ch.data.dead = false;
            PutOnHat(ch, "Hat_Beanie");
            Engine.Step();
            Assert.False(card.activeSelf);
            Assert.False(badge.activeSelf);
        }

        [Fact]
        public void KioskBuildsTheLobbySignOnceWithOneCellPerClass()
        {
            // A second kiosk must reuse the sign built by the first rather than make a new one.
            GameWorld.SpawnKiosk();
            Engine.Run(1f);
            GameObject sign = HatSignUtils.hatSign;
            GameWorld.SpawnKiosk();
            Engine.Run(1f);

            Assert.Same(sign, HatSignUtils.hatSign);
            Image image = sign.GetComponentsInChildren<Image>().First(i => i.name == "CustomImage");
            // The sign image is 2048 by 1349.
            Assert.Equal(2048, image.sprite.texture.width);
            Assert.Equal(1349, image.sprite.texture.height);
            var cells = sign.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("ClassCell_")).ToList();
            // There is one cell per catalog class, in catalog order, named ClassCell_ plus the id.
            Assert.Equal(ClassInfoCatalog.GetAll().Select(c => "ClassCell_" + c.Id), cells.Select(c => c.name));
            foreach (ClassInfo info in ClassInfoCatalog.GetAll())
            {
                Transform cell = cells.Single(c => c.name == "ClassCell_" + info.Id);
                // Each cell's text holds the display name and the first short bullet, and its hat
                // icon has a texture.
                Assert.Contains(info.DisplayName, cell.GetComponentInChildren<TextMeshProUGUI>().text);
                Assert.Contains(info.ShortBullets[0], cell.GetComponentInChildren<TextMeshProUGUI>().text);
                Assert.NotNull(cell.Find("HatIcon").GetComponent<RawImage>().texture);
            }
        }
    }
}
