// Stand-in for the game's scene and prefabs: the stand-in's own set-up of what the game holds
// (GUI manager and HUD canvas, hat list, item database and prefabs, airport kiosk, run manager,
// day and night, camera) and the spawning of a player's character wearing a hat.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;

public static class GameWorld
{
    public const ushort BlowgunID = 70;

    public static readonly string[] HatNames =
    {
        "Hat_Blank", "Hat_Beanie", "Hat_Scoutmaster", "Hat_Medic", "Hat_Crab", "Hat_Mushroom", "Hat_Propeller",
        "Hat_NinjaHeadband", "Hat_Bandana", "Hat_Captain", "Hat_Astronaut", "Hat_Midsummer", "Hat_FlowerCrown",
        "Hat_WolfEars", "Hat_Chef", "Hat_Jester", "Hat_Clown", "Hat_Plague"
    };

    /// <summary>Empties the scene and the room, then builds the world the game would hold.</summary>
    public static void Build()
    {
        Engine.Reset();
        PhotonNetwork.Reset();
        GameHandler.ClearServices();
        Character.AllCharacters.Clear();
        Bugfix.AllAttachedBugs.Clear();
        GUIManager.InPauseMenu = false;
        Ascents.climbStaminaMultiplier = 1f;
        PhotonNetwork.LocalPlayer = new Photon.Realtime.Player(1, "Local");

        var game = new GameObject("GAME");
        var guiObject = new GameObject("GUIManager");
        guiObject.transform.SetParent(game.transform);
        var gui = guiObject.AddComponent<GUIManager>();
        var hud = new GameObject("Canvas_HUD");
        hud.transform.SetParent(guiObject.transform);
        hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        gui.bar = hud.AddComponent<StaminaBar>();
        var prompt = new GameObject("InteractPrompt");
        prompt.transform.SetParent(hud.transform);
        gui.interactPromptText = prompt.AddComponent<TextMeshProUGUI>();
        gui.interactPromptText.font = new TMP_FontAsset { name = "DarumaDropOne-Regular SDF" };
        gui.pauseMenuMainPage = new GameObject("PauseMenuMainPage");
        gui.pauseMenuMainPage.transform.SetParent(hud.transform);
        gui.pauseMenuMainPage.SetActive(false);

        var camera = new GameObject("MainCamera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<MainCamera>();

        var systems = new GameObject("Systems");
        systems.AddComponent<RunManager>();
        systems.AddComponent<DayNightManager>();
        systems.AddComponent<GameUtils>();
        systems.AddComponent<Interaction>();
        systems.AddComponent<SFX_Player>();
        var customization = systems.AddComponent<Customization>();
        customization.hats = HatNames.Select(n => new CustomizationOption { name = n, isBlank = n == "Hat_Blank", texture = new Texture2D(64, 64) }).ToArray();
        customization.fits = new[] { new CustomizationOption { name = "Fit_Default" } };

        BuildItems();
    }

    /// <summary>The airport's check-in kiosk; its Start runs on the next frame.</summary>
    public static AirportCheckInKiosk SpawnKiosk() => new GameObject("AirportCheckInKiosk").AddComponent<AirportCheckInKiosk>();

    public static int HatIndex(string hatName)
    {
        var c = Customization.Instance;
        int index = Array.FindIndex(c.hats, h => h.name == hatName);
        if (index >= 0) return index;
        c.hats = c.hats.Append(new CustomizationOption { name = hatName }).ToArray();
        return c.hats.Length - 1;
    }

    /// <summary>
    /// Spawns a player's character and inventory, its view owned by that Photon player, wearing
    /// the named hat (saved in the player's customization data as the game does).
    /// </summary>
    public static Character SpawnCharacter(Photon.Realtime.Player owner, string hatName, Vector3 position, bool inAirport = false)
    {
        GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(owner).customizationData.currentHat = HatIndex(hatName);

        var playerObject = new GameObject("Player " + owner.NickName);
        playerObject.AddComponent<PhotonView>().Owner = owner;
        var player = playerObject.AddComponent<Player>();

        var go = new GameObject("Character [" + owner.NickName + "]");
        go.transform.position = position;
        go.AddComponent<PhotonView>().Owner = owner;
        go.AddComponent<CharacterAfflictions>();
        go.AddComponent<CharacterMovement>();
        go.AddComponent<CharacterClimbing>();
        go.AddComponent<CharacterItems>();
        go.AddComponent<CharacterCustomization>();
        go.AddComponent<CharacterInteractible>();
        go.AddComponent<CharacterRagdoll>();
        go.AddComponent<Collider>();
        var hip = new GameObject("Hip");
        hip.transform.SetParent(go.transform, false);
        go.GetComponent<CharacterRagdoll>().partDict[BodypartType.Hip] = hip.AddComponent<Bodypart>();
        foreach (var part in new[] { BodypartType.Torso, BodypartType.LowerArm_R, BodypartType.LowerArm_L })
        {
            var limb = new GameObject(part.ToString());
            limb.transform.SetParent(go.transform, false);
            limb.AddComponent<Rigidbody>();
            var bodypart = limb.AddComponent<Bodypart>();
            bodypart.partType = part;
            go.GetComponent<CharacterRagdoll>().partDict[part] = bodypart;
        }
        var ch = go.AddComponent<Character>();
        ch.refs.hip = hip.transform;
        ch.inAirport = inAirport;
        ch.player = player;
        player.character = ch;
        return ch;
    }

    public static Item Prefab(string name) => ItemDatabase.TryGetItem(name, out Item item) ? item : null;

    private static ushort _nextId;

    private static void BuildItems()
    {
        ItemDatabase.Instance = new ItemDatabase();
        _nextId = 1;
        Food("FirstAidKit", ItemTags.None, i => Status(i, CharacterAfflictions.STATUSTYPE.Injury, -0.5f));
        Food("Cure-All", ItemTags.None, i => i.gameObject.AddComponent<Action_ClearAllStatus>());
        Food("Bandages", ItemTags.None, i => Status(i, CharacterAfflictions.STATUSTYPE.Injury, -0.2f));
        Food("Antidote", ItemTags.None, i => Status(i, CharacterAfflictions.STATUSTYPE.Poison, -0.5f));
        Tool("ChainShooter");
        Tool("RopeSpool");
        Tool("BalloonBunch").gameObject.AddComponent<Balloon>();
        Tool("MagicBean");
        Tool("portablestovetopitem");
        Tool("PandorasBox");
        Tool("Compass");
        Tool("Lantern");
        Tool("Flare");
        Tool("ShelfShroom", ItemTags.Mushroom);
        Tool("BounceShroom", ItemTags.Mushroom);
        Tool("CloudFungus", ItemTags.Mushroom);
        foreach (var colour in new[] { "Red", "Yellow", "Purple", "Blue", "Green" })
            Food("Shroomberry_" + colour, ItemTags.Berry, i => Hunger(i, 0.1f));
        Food("Apple Berry", ItemTags.Berry, i => Hunger(i, 0.1f));
        Food("Granola Bar", ItemTags.Packaged, i => Hunger(i, 0.2f));
        Food("Energy Drink", ItemTags.Packaged, i => i.gameObject.AddComponent<Action_GiveExtraStamina>().amount = 0.5f);
        Food("Lollipop", ItemTags.Packaged, i => i.gameObject.AddComponent<Action_ApplyInfiniteStamina>());
        Food("Meat", ItemTags.Meat, i => Hunger(i, 0.3f)).gameObject.AddComponent<ItemCooking>();
        Food("BugfixTick", ItemTags.None, i => Status(i, CharacterAfflictions.STATUSTYPE.Poison, 0.1f));
        var backpack = Add<Backpack>("Backpack", ItemTags.None);
        backpack.carryWeight = 0;

        _nextId = GameWorld.BlowgunID;
        var dart = Tool("HealingDart Variant");
        dart.UIData.itemName = "Blowgun";
        dart.totalUses = 3;
        dart.usingTimePrimary = 1f;
        dart.gameObject.AddComponent<Action_RaycastDart>();
        dart.gameObject.AddComponent<Action_ReduceUses>();

        var bugPrefab = Engine.MakeAsset(new GameObject("BugfixOnYou"));
        bugPrefab.AddComponent<PhotonView>();
        bugPrefab.AddComponent<Bugfix>().bugItem = Prefab("BugfixTick");
        PhotonNetwork.PrefabPool["BugfixOnYou"] = bugPrefab;

        var stove = Engine.MakeAsset(new GameObject("PortableStoveTopPlaced"));
        stove.AddComponent<PhotonView>();
        stove.AddComponent<Campfire>();
        stove.AddComponent<Collider>();
        PhotonNetwork.PrefabPool["PortableStoveTopPlaced"] = stove;
        foreach (var item in ItemDatabase.Instance.itemLookup.Values) PhotonNetwork.PrefabPool[item.gameObject.name] = item.gameObject;
    }

    private static T Add<T>(string name, ItemTags tags) where T : Item
    {
        var go = Engine.MakeAsset(new GameObject(name));
        go.AddComponent<PhotonView>();
        var item = go.AddComponent<T>();
        item.itemID = _nextId++;
        item.itemTags = tags;
        item.UIData.itemName = name;
        ItemDatabase.Instance.itemLookup[item.itemID] = item;
        return item;
    }

    private static Item Tool(string name, ItemTags tags = ItemTags.None) => Add<Item>(name, tags);

    /// <summary>Something to eat or use on oneself: its effect, then Action_Consume.</summary>
    private static Item Food(string name, ItemTags tags, Action<Item> effect)
    {
        var item = Add<Item>(name, tags);
        item.canUseOnFriend = true;
        effect(item);
        item.gameObject.AddComponent<Action_Consume>();
        return item;
    }

    private static void Hunger(Item item, float amount) => item.gameObject.AddComponent<Action_RestoreHunger>().restorationAmount = amount;

    private static void Status(Item item, CharacterAfflictions.STATUSTYPE type, float amount)
    {
        var action = item.gameObject.AddComponent<Action_ModifyStatus>();
        action.statusType = type;
        action.changeAmount = amount;
    }
}
