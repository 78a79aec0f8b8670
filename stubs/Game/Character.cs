// Stand-in for the game's character (global namespace): Character with its data, refs and input,
// its affliction statuses, movement and jumps, customization and interaction. Each method does the
// plain thing its name says so that the plugin's patches and handlers can be seen at work.
using System;
using System.Collections.Generic;
using System.Linq;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class CharacterData
{
    public float currentStamina = 1f;
    public float extraStamina;
    public float sinceUseStamina;
    public int jumpsRemaining = 1;
    public int extraJumps;
    public bool isGrounded = true;
    public float sinceGrounded;
    public float slippy;
    public bool isSprinting;
    public bool isClimbingAnything;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool dead;
    public bool isInfiniteStamina;
    public Item currentItem;
}

public class CharacterInput
{
    public bool jumpWasPressed;
    public bool usePrimaryIsPressed;
    public bool usePrimaryWasPressed;
    public bool usePrimaryWasReleased;
    public bool useSecondaryIsPressed;
    public bool useSecondaryWasPressed;
    public bool useSecondaryWasReleased;
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions;
    public CharacterItems items;
    public CharacterCustomization customization;
    public PhotonView view;
    public CharacterMovement movement;
    public CharacterClimbing climbing;
    public Animator animator;
    public CharacterRagdoll ragdoll;
    public Transform hip;
    public Transform carryPosRef;
}

public class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public static readonly List<Character> AllCharacters = new List<Character>();

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public CharacterInput input = new CharacterInput();
    public Player player;
    public bool isBot;
    public bool inAirport;

    public bool IsLocal => photonView != null && photonView.IsMine;
    public bool IsGhost => false;
    public bool infiniteStam => data.isInfiniteStamina;
    public Vector3 Center => transform.position + Vector3.up;

    private void Awake()
    {
        refs.view = GetComponent<PhotonView>();
        refs.afflictions = GetComponent<CharacterAfflictions>();
        refs.items = GetComponent<CharacterItems>();
        refs.customization = GetComponent<CharacterCustomization>();
        refs.movement = GetComponent<CharacterMovement>();
        refs.climbing = GetComponent<CharacterClimbing>();
        refs.animator = GetComponentInChildren<Animator>();
        refs.ragdoll = GetComponent<CharacterRagdoll>();
        if (refs.afflictions != null) refs.afflictions.character = this;
        var interactible = GetComponent<CharacterInteractible>();
        if (interactible != null) interactible.character = this;
        AllCharacters.Add(this);
        if (IsLocal) localCharacter = this;
    }

    private void Start()
    {
    }

    private void Update()
    {
        data.sinceUseStamina += Time.deltaTime;
        if (data.passedOut && refs.afflictions != null && refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy) < 0.5f)
        {
            data.passedOut = false;
            data.fullyPassedOut = false;
        }
    }

    private void LateUpdate()
    {
        input.jumpWasPressed = false;
        input.usePrimaryWasPressed = false;
        input.usePrimaryWasReleased = false;
        input.useSecondaryWasPressed = false;
        input.useSecondaryWasReleased = false;
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    public float GetMaxStamina() => Mathf.Max(0f, 1f - (refs.afflictions != null ? refs.afflictions.statusSum : 0f));

    /// <summary>Spends stamina, bonus stamina first when allowed; true while any is left.</summary>
    public bool UseStamina(float usage, bool useBonusStamina = true, bool ignoreAscents = false)
    {
        if (infiniteStam) return true;
        float cost = ignoreAscents ? usage : usage * Ascents.climbStaminaMultiplier;
        if (useBonusStamina && data.extraStamina > 0f)
        {
            float used = Mathf.Min(data.extraStamina, cost);
            data.extraStamina -= used;
            cost -= used;
        }
        data.currentStamina -= cost;
        ClampStamina();
        data.sinceUseStamina = 0f;
        return data.currentStamina > 0f;
    }

    public void AddStamina(float add)
    {
        data.currentStamina += add;
        ClampStamina();
    }

    public void AddExtraStamina(float add)
    {
        data.extraStamina = Mathf.Clamp(data.extraStamina + add, 0f, 1f);
    }

    public void SetExtraStamina(float amount)
    {
        data.extraStamina = Mathf.Clamp(amount, 0f, 1f);
    }

    public void ClampStamina()
    {
        data.currentStamina = Mathf.Clamp(data.currentStamina, 0f, GetMaxStamina());
    }

    /// <summary>Another character feeds this one: the item's actions run with this one as holder.</summary>
    public void FeedItem(Item item)
    {
        if (item == null) return;
        Character feeder = item.holderCharacter;
        item.feeder = feeder;
        item.holderCharacter = this;
        try
        {
            item.OnPrimaryFinishedCast?.Invoke();
        }
        finally
        {
            if (item != null) item.holderCharacter = feeder;
            item.feeder = null;
        }
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE
    {
        Injury = 0,
        Hunger = 1,
        Cold = 2,
        Poison = 3,
        Drowsy = 4,
        Curse = 5,
        Hot = 6,
        Weight = 7,
        Thorns = 8,
        Crab = 9,
        Spores = 10
    }

    public Character character;
    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
    public List<Affliction> afflictionList = new List<Affliction>();
    public int totalExtraJumps;
    public SFX_Instance injurySmall;

    /// <summary>Natural recovery of drowsiness, per second.</summary>
    public float drowsyReductionPerSecond = 0.1f;

    public float statusSum
    {
        get
        {
            float sum = 0f;
            foreach (float s in currentStatuses) sum += s;
            return sum;
        }
    }

    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool playEffects = true, bool notify = true, bool ignoreInvincibility = false, bool ignoreSkeleton = false)
    {
        if (amount == 0f) return false;
        currentStatuses[(int)statusType] = Mathf.Clamp01(currentStatuses[(int)statusType] + amount);
        character?.ClampStamina();
        return true;
    }

    public void SubtractStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool decreasedNaturally = false)
    {
        currentStatuses[(int)statusType] = Mathf.Clamp01(currentStatuses[(int)statusType] - Mathf.Abs(amount));
    }

    public void SetStatus(STATUSTYPE statusType, float amount)
    {
        currentStatuses[(int)statusType] = Mathf.Clamp01(amount);
        character?.ClampStamina();
    }

    public void AdjustStatus(STATUSTYPE statusType, float amount, bool fromRPC = false)
    {
        currentStatuses[(int)statusType] = Mathf.Clamp01(currentStatuses[(int)statusType] + amount);
        character?.ClampStamina();
    }

    public float GetCurrentStatus(STATUSTYPE statusType) => currentStatuses[(int)statusType];

    public void ClearAllStatus(bool excludeCurse = true)
    {
        for (int i = 0; i < currentStatuses.Length; i++)
            if (!(excludeCurse && i == (int)STATUSTYPE.Curse) && i != (int)STATUSTYPE.Weight) currentStatuses[i] = 0f;
    }

    private void Update()
    {
        UpdateNormalStatuses();
        UpdateExtraJumps();
        foreach (var affliction in afflictionList.ToList())
        {
            affliction.timeElapsed += Time.deltaTime;
            affliction.UpdateEffect();
            if (affliction.timeElapsed >= affliction.totalTime) RemoveAffliction(affliction, false, true);
        }
    }

    private void UpdateNormalStatuses()
    {
        if (currentStatuses[(int)STATUSTYPE.Drowsy] > 0f)
            SubtractStatus(STATUSTYPE.Drowsy, drowsyReductionPerSecond * Time.deltaTime, false, true);
    }

    /// <summary>Weight is 0.025 a carried item, plus the carried items' own extra weight.</summary>
    private void UpdateWeight()
    {
        float w = 0f;
        Player p = character?.player;
        if (p != null)
        {
            foreach (var slot in p.itemSlots.Append(p.backpackSlot))
                if (slot != null && !slot.IsEmpty()) w += 0.025f * Mathf.Max(1, slot.prefab.carryWeight);
        }
        SetStatus(STATUSTYPE.Weight, w);
    }

    public void UpdateExtraJumps()
    {
        character.data.extraJumps = Mathf.Min(character.data.extraJumps, totalExtraJumps);
    }

    public void AddAffliction(Affliction affliction, bool fromRPC = false)
    {
        affliction.character = character;
        afflictionList.Add(affliction);
        affliction.OnApplied();
    }

    public void RemoveAffliction(Affliction affliction, bool instantAddOrRemoveEffect, bool callRPC)
    {
        if (afflictionList.Remove(affliction)) affliction.OnRemoved();
    }

    public void ClearPoisonAfflictions()
    {
        foreach (var a in afflictionList.OfType<Affliction_PoisonOverTime>().ToList()) RemoveAffliction(a, false, true);
    }

    public void AddPoisonOverTime(float totalTime, float delay, float statusPerSecond)
    {
        AddAffliction(new Affliction_PoisonOverTime(totalTime, delay, statusPerSecond));
    }
}

public class CharacterMovement : MonoBehaviour
{
    private Character character;
    private float jumpImpulse = 400f;
    public float sprintMultiplier = 2f;
    public float movementModifier = 1f;
    public float jumpStaminaCost = 0.1f;
    public float gravity = 20f;

    private float _height;
    private float _verticalSpeed;

    private void Start()
    {
        character = GetComponent<Character>();
    }

    private void Update()
    {
        EvaluateGroundChecks();
        if (character.input.jumpWasPressed) TryToJump();
    }

    private void TryToJump()
    {
        if (character.data.passedOut || character.data.dead) return;
        if ((character.data.isGrounded || character.data.sinceGrounded < 0.2f) && character.data.jumpsRemaining > 0)
            JumpRpc(false);
        else if (character.data.extraJumps > 0)
        {
            character.data.extraJumps--;
            JumpRpc(false);
        }
    }

    private void JumpRpc(bool isPalJump)
    {
        character.data.jumpsRemaining = Mathf.Max(0, character.data.jumpsRemaining - 1);
        character.UseStamina(jumpStaminaCost, false, true);
        _verticalSpeed = jumpImpulse / 100f;
    }

    private void EvaluateGroundChecks()
    {
        if (character.data.isGrounded && _verticalSpeed <= 0f) return;
        character.data.isGrounded = false;
        float lowGravity = character.refs.afflictions != null && character.refs.afflictions.afflictionList.Any(a => a is Affliction_LowGravity) ? 0.3f : 1f;
        _height += _verticalSpeed * Time.deltaTime;
        _verticalSpeed -= gravity * lowGravity * Time.deltaTime;
        character.data.sinceGrounded += Time.deltaTime;
        if (_height <= 0f)
        {
            _height = 0f;
            _verticalSpeed = 0f;
            character.data.isGrounded = true;
            character.data.sinceGrounded = 0f;
            character.data.jumpsRemaining = 1;
        }
    }
}

public class CharacterClimbing : MonoBehaviour
{
    public float climbSpeedModifier = 1f;
    public float climbSpeed = 1f;
}

public class CharacterRagdoll : MonoBehaviour
{
    public Dictionary<BodypartType, Bodypart> partDict = new Dictionary<BodypartType, Bodypart>();
}

public enum BodypartType { Hip, Torso, Head, LowerArm_R, LowerArm_L, Foot_R, Foot_L }

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    public Rigidbody Rig => GetComponent<Rigidbody>();
}
