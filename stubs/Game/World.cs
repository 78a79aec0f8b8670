// Stand-in for the game's world (global namespace): GUI manager, hats and player customization,
// saved player data, day and night, the run, the airport kiosk, players, campfires, the tick
// parasite (Bugfix), player names and interaction. Sounds, pulses and bar redraws do nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Zorro.Core;

/// <summary>
/// Stands in for the game's world with plain fields, per-type static instances set in Awake, and
/// shared state that persists across calls. GameHandler.GetService makes a service on its first
/// request and returns that same object until ClearServices empties the table.
/// PersistentPlayerDataService likewise creates player data on the first lookup of an actor number.
/// SetCharacterHat follows the character's PhotonView owner to that data and stores the hat index
/// there. A Bugfix adds itself to AllAttachedBugs when it attaches to a character found by view ID
/// and leaves the table in OnDestroy. While it has a target, each LateUpdate adds poison at
/// poisonPerSecond scaled by the frame time.
/// </summary>
public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public static bool InPauseMenu { get; set; }

    public StaminaBar bar;
    public TextMeshProUGUI interactPromptText;
    public GameObject pauseMenuMainPage;
    public int itemsRedrawn;

    private void Awake()
    {
        instance = this;
    }

    public void UpdateItems()
    {
        itemsRedrawn++;
    }
}

public class StaminaBar : MonoBehaviour
{
    public void ChangeBar() { }
}

public class BarAffliction : MonoBehaviour
{
    public void ChangeAffliction(StaminaBar bar) { }
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    private void Awake() => instance = this;
}

public static class Ascents
{
    public static float climbStaminaMultiplier = 1f;
}

public class CustomizationOption : ScriptableObject
{
    public bool isBlank;
    public bool overrideHat;
    public Texture2D texture;
}

public class Customization : Singleton<Customization>
{
    public CustomizationOption[] hats;
    public CustomizationOption[] fits;
}

public class PlayerCustomizationData
{
    public int currentHat;
    public int currentOutfit;
}

public class PersistentPlayerData
{
    public PlayerCustomizationData customizationData = new PlayerCustomizationData();
}

public class PersistentPlayerDataService
{
    private readonly Dictionary<int, PersistentPlayerData> _data = new Dictionary<int, PersistentPlayerData>();

    public PersistentPlayerData GetPlayerData(Photon.Realtime.Player player)
    {
        if (!_data.TryGetValue(player.ActorNumber, out var data)) _data[player.ActorNumber] = data = new PersistentPlayerData();
        return data;
    }
}

public static class GameHandler
{
    private static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

    public static T GetService<T>() where T : class, new()
    {
        if (!_services.TryGetValue(typeof(T), out var service)) _services[typeof(T)] = service = new T();
        return (T)service;
    }

    /// <summary>The host's call: forgets every service.</summary>
    public static void ClearServices() => _services.Clear();
}

public class CharacterCustomizationRefs
{
    public Renderer[] playerHats = new Renderer[0];
}

public class CharacterCustomization : MonoBehaviour
{
    public Photon.Realtime.Player overridePhotonPlayer;
    public CharacterCustomizationRefs refs = new CharacterCustomizationRefs();
    public bool isCannibalizable;
    public bool isChicken;

    /// <summary>Saves the hat index in the owner's player data.</summary>
    public void SetCharacterHat(int index)
    {
        var owner = GetComponent<PhotonView>()?.Owner;
        if (owner != null) GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(owner).customizationData.currentHat = index;
    }

    public void PulseStatus(Color color, float duration) { }

    public void BecomeChicken() => isChicken = isCannibalizable = true;

    public void BecomeHuman() => isChicken = isCannibalizable = false;
}

public class CharacterInteractible : MonoBehaviour
{
    public Character character;
    public Character eatenBy;

    public bool IsCannibal() => false;

    public bool IsPrimaryInteractible(Character interactor) => false;

    public bool IsConstantlyInteractable(Character interactor) => false;

    public void Interact_CastFinished(Character interactor) { }

    private void GetEaten(Character eater)
    {
        eatenBy = eater;
    }
}

public class Interaction : MonoBehaviour
{
    public static Interaction instance;

    public CharacterInteractible bestCharacter;

    public bool hasValidTargetCharacter => bestCharacter != null && bestCharacter.character != null;

    private void Awake() => instance = this;
}

public class PlayerName : MonoBehaviour
{
    public CharacterInteractible characterInteractable;
    public CanvasGroup group;
}

public class UIPlayerNames : MonoBehaviour
{
    public PlayerName[] playerNameText = new PlayerName[0];

    public bool CanCannibalize(Character otherCharacter) => false;

    public void UpdateName(int index, Vector3 position, bool visible, int speakingAmplitude)
    {
        if (index < playerNameText.Length) playerNameText[index].gameObject.SetActive(visible);
    }
}

public class DayNightManager : MonoBehaviour
{
    public static DayNightManager instance;

    /// <summary>"day", "evening" or "night"; set by the host.</summary>
    public string timeOfDay = "day";

    private void Awake() => instance = this;

    public string TimeOfDayString() => timeOfDay;
}

public class RunManager : MonoBehaviour
{
    public static RunManager Instance;

    private void Awake() => Instance = this;

    public void StartRun()
    {
        foreach (var ch in Character.AllCharacters) ch.inAirport = false;
    }
}

public class AirportCheckInKiosk : MonoBehaviour
{
    private void Start() { }
}

public static class PlayerHandler
{
    public static Player GetPlayer(int actorNumber)
    {
        return UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None)
            .FirstOrDefault(p => p.photonView != null && p.photonView.OwnerActorNr == actorNumber);
    }

    public static Character GetPlayerCharacter(Photon.Realtime.Player photonPlayer)
    {
        return Character.AllCharacters.FirstOrDefault(c => c.photonView != null && c.photonView.Owner == photonPlayer);
    }
}

public class GameUtils : MonoBehaviour
{
    public static GameUtils instance;

    private void Awake() => instance = this;

    /// <summary>Makes the item and puts it in the character's inventory.</summary>
    public void InstantiateAndGrab(Item item, Character character, int childID)
    {
        character?.player?.AddItem(item.itemID, null, out _);
    }
}

public class Campfire : MonoBehaviourPun { }

/// <summary>A tick: attached to a character, it grows older and poisons it a little each frame.</summary>
public class Bugfix : MonoBehaviourPun
{
    public static readonly Dictionary<Bugfix, Character> AllAttachedBugs = new Dictionary<Bugfix, Character>();

    public Item bugItem;
    public float poisonPerSecond = 0.005f;
    private Character targetCharacter;
    private Transform leg;
    private Vector3 localPos;
    private Vector3 forward;
    private Vector3 up;
    private float lifeTime;

    private void Start() { }

    public void AttachBug(int targetViewID)
    {
        var view = PhotonView.Find(targetViewID);
        if (view == null) return;
        targetCharacter = view.GetComponent<Character>();
        TryFindCharacterAndAttachBug();
    }

    private void TryFindCharacterAndAttachBug()
    {
        if (targetCharacter == null) return;
        AllAttachedBugs[this] = targetCharacter;
        leg = targetCharacter.refs.hip ?? targetCharacter.transform;
        transform.position = leg.TransformPoint(localPos);
    }

    private void LateUpdate()
    {
        if (targetCharacter == null) return;
        lifeTime += Time.deltaTime;
        targetCharacter.refs.afflictions?.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, poisonPerSecond * Time.deltaTime);
    }

    private void OnDestroy() => AllAttachedBugs.Remove(this);

    [PunRPC]
    public void RPCA_Remove()
    {
        PhotonNetwork.Destroy(gameObject);
    }
}

public class SFX_Instance : ScriptableObject
{
    public void Play(Vector3 position, Transform followTransform = null) { }
}

public class SFX_Settings
{
    public float pitch = 1f;
    public float volume = 1f;
    public float pitch_Variation;
    public float volume_Variation;
    public float spatialBlend;
    public float range;
    public float cooldown;
}

public static class LocalizedText
{
    /// <summary>No translations here: an index names the text itself.</summary>
    private static readonly List<string> _names = new List<string>();

    public static int GetNameIndex(string name)
    {
        int i = _names.IndexOf(name);
        if (i < 0) { _names.Add(name); i = _names.Count - 1; }
        return i;
    }

    public static string GetText(int index) => index >= 0 && index < _names.Count ? _names[index] : "";
}

public class SFX_Player : MonoBehaviour
{
    public static SFX_Player instance;

    private void Awake() => instance = this;

    public void PlaySFX(SFX_Instance sfx, Vector3 position, Transform followTransform, SFX_Settings settings) { }
}
