// Stand-in for the game's items (global namespace): Item with its use pipeline, item actions with
// their plain effect on the holder, item slots and the Player inventory, the item database,
// backpacks and the held-item handling of CharacterItems.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

[Flags]
public enum ItemTags
{
    None = 0,
    Packaged = 2,
    Berry = 4,
    Mushroom = 8,
    Meat = 128
}

public class ItemUIData
{
    public string itemName = "";
    public string mainInteractPrompt = "";
    public string secondaryInteractPrompt = "";
    public Texture2D icon;
}

public enum DataEntryKey { Uses, CookedAmount }

public abstract class DataEntryValue { }

public class IntItemData : DataEntryValue
{
    public int Value;
}

public class OptionableIntItemData : DataEntryValue
{
    public bool HasData;
    public int Value;
}

public class ItemInstanceData
{
    public Guid guid;
    public readonly Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();

    public ItemInstanceData(Guid guid) { this.guid = guid; }

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = data.TryGetValue(key, out var v) ? v as T : null;
        return value != null;
    }

    public T RegisterEntry<T>(DataEntryKey key, T value) where T : DataEntryValue
    {
        data[key] = value;
        return value;
    }
}

public static class ItemInstanceDataHandler
{
    private static readonly Dictionary<Guid, ItemInstanceData> _all = new Dictionary<Guid, ItemInstanceData>();

    public static void AddInstanceData(ItemInstanceData instanceData) => _all[instanceData.guid] = instanceData;
}

public class Item : MonoBehaviourPun
{
    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public ItemTags itemTags;
    public int carryWeight = 1;
    public int totalUses = -1;
    public float usingTimePrimary = 0.5f;
    public float usingTimeSecondary = 0.5f;
    public bool canUseOnFriend;
    public bool mustUseOnFriend;
    public ItemInstanceData data;

    public Character holderCharacter;
    public Character trueHolderCharacter;
    public Character overrideHolderCharacter;
    internal Character feeder;

    public Optionable<bool> overrideUsability;
    public float overrideProgress;
    public bool overrideForceProgress;
    public bool destroyOnUse;

    public bool isUsingPrimary;
    public bool isUsingSecondary;
    public bool finishedCast;
    public float castProgress { get; set; }

    public Action OnPrimaryFinishedCast;
    public Action OnConsumed;

    private void Awake()
    {
        OnPrimaryFinishedCast = null;
        OnConsumed = null;
        if (data == null) data = new ItemInstanceData(Guid.NewGuid());
    }

    private void Update()
    {
        if (holderCharacter != null && holderCharacter.data.currentItem != this) holderCharacter = null;
    }

    public bool HasData(DataEntryKey key) => data != null && data.data.ContainsKey(key);

    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        if (data.TryGetDataEntry(key, out T value)) return value;
        return data.RegisterEntry(key, new T());
    }

    public bool TryGetFeeder(out Character feeder)
    {
        feeder = this.feeder;
        return feeder != null;
    }

    public bool CanUsePrimary() => overrideUsability.IsSome ? overrideUsability.Value : true;

    public bool CanUseSecondary()
    {
        if (overrideUsability.IsSome) return overrideUsability.Value;
        return canUseOnFriend || mustUseOnFriend;
    }

    public void StartUsePrimary()
    {
        isUsingPrimary = true;
        finishedCast = false;
        castProgress = 0f;
    }

    public void ContinueUsePrimary()
    {
        if (!isUsingPrimary || finishedCast) return;
        castProgress += Time.deltaTime / Mathf.Max(0.0001f, usingTimePrimary);
        if (castProgress >= 1f) FinishCastPrimary();
    }

    public void FinishCastPrimary()
    {
        finishedCast = true;
        OnPrimaryFinishedCast?.Invoke();
    }

    public void CancelUsePrimary()
    {
        isUsingPrimary = false;
        finishedCast = false;
        castProgress = 0f;
    }

    public void StartUseSecondary()
    {
        isUsingSecondary = true;
        finishedCast = false;
        castProgress = 0f;
    }

    public void ContinueUseSecondary()
    {
        if (!isUsingSecondary || finishedCast) return;
        castProgress += Time.deltaTime / Mathf.Max(0.0001f, usingTimeSecondary);
        if (castProgress >= 1f) FinishCastSecondary();
    }

    /// <summary>The secondary use feeds the character the interaction points at.</summary>
    public void FinishCastSecondary()
    {
        finishedCast = true;
        Character target = Interaction.instance != null && Interaction.instance.hasValidTargetCharacter
            ? Interaction.instance.bestCharacter.character
            : null;
        if (target != null) target.FeedItem(this);
    }

    public void CancelUseSecondary()
    {
        isUsingSecondary = false;
        finishedCast = false;
        castProgress = 0f;
    }

    /// <summary>Removes the item: the hand that holds it and its slot are emptied.</summary>
    public void Consume(int consumerID)
    {
        OnConsumed?.Invoke();
        foreach (var ch in Character.AllCharacters.ToList())
        {
            if (ch.data.currentItem != this) continue;
            if (ch.player != null && ch.refs.items != null && ch.refs.items.currentSelectedSlot.IsSome)
                ch.player.GetItemSlot(ch.refs.items.currentSelectedSlot.Value)?.EmptyOut();
            ch.data.currentItem = null;
            ch.refs.items?.UnequipAll();
        }
        Destroy(gameObject, 0f);
    }

    public IEnumerator ConsumeDelayed()
    {
        yield return null;
        Character consumer = holderCharacter;
        Consume(consumer != null && consumer.photonView != null ? consumer.photonView.ViewID : -1);
    }

    public virtual bool IsInteractible(Character interactor) => holderCharacter == null;

    /// <summary>Picking up puts the item into the interactor's inventory and removes it here.</summary>
    public virtual void Interact(Character interactor)
    {
        if (interactor?.player == null) return;
        if (interactor.player.AddItem(itemID, data, out _)) Destroy(gameObject);
    }
}

public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public ItemSlot(byte slotID) { itemSlotID = slotID; }

    public bool IsEmpty() => prefab == null;

    public void EmptyOut()
    {
        prefab = null;
        data = null;
    }

    public void SetItem(Item itemPrefab, ItemInstanceData instanceData)
    {
        prefab = itemPrefab;
        data = instanceData;
    }

    public string GetPrefabName() => prefab != null ? prefab.gameObject.name : "";

    public override string ToString() => IsEmpty() ? "(empty)" : GetPrefabName();
}

public class BackpackSlot : ItemSlot
{
    public BackpackSlot(byte slotID) : base(slotID) { }
}

public class InventorySyncData : IBinarySerializable
{
    public ushort[] slots = new ushort[0];
    public ushort backpack = ushort.MaxValue;
    public ushort tempFull = ushort.MaxValue;

    public InventorySyncData() { }

    public InventorySyncData(ItemSlot[] itemSlots, BackpackSlot backpackSlot, ItemSlot tempFullSlot)
    {
        slots = itemSlots.Select(Id).ToArray();
        backpack = Id(backpackSlot);
        tempFull = Id(tempFullSlot);
    }

    private static ushort Id(ItemSlot slot) => slot == null || slot.IsEmpty() ? ushort.MaxValue : slot.prefab.itemID;

    public void Serialize(BinaryWriter writer)
    {
        writer.Write((byte)slots.Length);
        foreach (var id in slots) writer.Write(id);
        writer.Write(backpack);
        writer.Write(tempFull);
    }

    public void Deserialize(BinaryReader reader)
    {
        slots = new ushort[reader.ReadByte()];
        for (int i = 0; i < slots.Length; i++) slots[i] = reader.ReadUInt16();
        backpack = reader.ReadUInt16();
        tempFull = reader.ReadUInt16();
    }
}

public class Player : MonoBehaviourPun
{
    public static Player localPlayer;

    public Character character;
    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };
    public BackpackSlot backpackSlot = new BackpackSlot(3);
    public ItemSlot tempFullSlot = new ItemSlot(250);
    public Action<ItemSlot[]> itemsChangedAction;

    private void Awake()
    {
        if (photonView != null && photonView.IsMine) localPlayer = this;
    }

    private void OnDestroy()
    {
        if (localPlayer == this) localPlayer = null;
    }

    public ItemSlot GetItemSlot(byte slotID)
    {
        if (slotID < itemSlots.Length) return itemSlots[slotID];
        if (slotID == backpackSlot.itemSlotID) return backpackSlot;
        if (slotID == tempFullSlot.itemSlotID) return tempFullSlot;
        return null;
    }

    public bool HasEmptySlot(ushort itemID)
    {
        if (ItemDatabase.TryGetItem(itemID, out Item item) && item is Backpack) return backpackSlot.IsEmpty();
        return itemSlots.Any(s => s.IsEmpty());
    }

    /// <summary>Puts the item into the first empty slot (a backpack into the backpack slot).</summary>
    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
    {
        slot = null;
        if (!ItemDatabase.TryGetItem(itemID, out Item prefab)) return false;
        slot = prefab is Backpack ? (backpackSlot.IsEmpty() ? backpackSlot : null) : itemSlots.FirstOrDefault(s => s.IsEmpty());
        if (slot == null) return false;
        if (instanceData == null)
        {
            instanceData = new ItemInstanceData(Guid.NewGuid());
            ItemInstanceDataHandler.AddInstanceData(instanceData);
        }
        slot.SetItem(prefab, instanceData);
        itemsChangedAction?.Invoke(itemSlots);
        return true;
    }

    public void EmptySlot(Optionable<byte> slot, bool destroyHeldItem = true)
    {
        if (slot.IsNone) return;
        GetItemSlot(slot.Value)?.EmptyOut();
        if (character != null && character.refs.items != null && character.refs.items.currentSelectedSlot.IsSome
            && character.refs.items.currentSelectedSlot.Value == slot.Value)
            character.refs.items.UnequipAll();
        itemsChangedAction?.Invoke(itemSlots);
    }

    [PunRPC]
    public void RPCRemoveItemFromSlot(byte slotID)
    {
        EmptySlot(Optionable<byte>.Some(slotID));
    }

    [PunRPC]
    public void SyncInventoryRPC(byte[] newInventory, bool forceSync)
    {
        var sync = IBinarySerializable.GetFromManagedArray<InventorySyncData>(newInventory);
        for (int i = 0; i < itemSlots.Length && i < sync.slots.Length; i++) Apply(itemSlots[i], sync.slots[i]);
        Apply(backpackSlot, sync.backpack);
        Apply(tempFullSlot, sync.tempFull);
        itemsChangedAction?.Invoke(itemSlots);
    }

    private static void Apply(ItemSlot slot, ushort id)
    {
        if (id == ushort.MaxValue) { slot.EmptyOut(); return; }
        if (slot.prefab != null && slot.prefab.itemID == id) return;
        if (ItemDatabase.TryGetItem(id, out Item prefab)) slot.SetItem(prefab, new ItemInstanceData(Guid.NewGuid()));
    }
}

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        item = null;
        return Instance != null && Instance.itemLookup.TryGetValue(itemID, out item) && item != null;
    }

    public static bool TryGetItem(string itemName, out Item item)
    {
        item = Instance?.itemLookup.Values.FirstOrDefault(i => i != null && string.Equals(i.gameObject.name, itemName, StringComparison.OrdinalIgnoreCase));
        return item != null;
    }
}

/// <summary>Holds the item of the selected slot in hand and drives its use from the input.</summary>
public class CharacterItems : MonoBehaviourPun
{
    private Character character;
    public Optionable<byte> currentSelectedSlot;

    private void Start()
    {
        character = GetComponent<Character>();
    }

    private void Update()
    {
        DoUsing();
    }

    private void DoUsing()
    {
        Item item = character.data.currentItem;
        if (item == null) return;
        CharacterInput input = character.input;
        if (input.usePrimaryWasPressed && item.CanUsePrimary()) item.StartUsePrimary();
        if (item != null && input.usePrimaryIsPressed && item.isUsingPrimary) item.ContinueUsePrimary();
        if (item != null && input.usePrimaryWasReleased && item.isUsingPrimary) item.CancelUsePrimary();
        if (item != null && input.useSecondaryWasPressed && item.CanUseSecondary()) item.StartUseSecondary();
        if (item != null && input.useSecondaryIsPressed && item.isUsingSecondary) item.ContinueUseSecondary();
        if (item != null && input.useSecondaryWasReleased && item.isUsingSecondary) item.CancelUseSecondary();
    }

    /// <summary>Takes the slot's item in hand; None puts the held item away.</summary>
    public void EquipSlot(Optionable<byte> slot)
    {
        UnequipAll();
        if (slot.IsNone || character.player == null) return;
        ItemSlot itemSlot = character.player.GetItemSlot(slot.Value);
        if (itemSlot == null || itemSlot.IsEmpty()) return;
        Item held = Instantiate(itemSlot.prefab, transform.position, Quaternion.identity);
        held.data = itemSlot.data ?? held.data;
        held.holderCharacter = character;
        held.trueHolderCharacter = character;
        character.data.currentItem = held;
        currentSelectedSlot = slot;
    }

    internal void UnequipAll()
    {
        Item held = character.data.currentItem;
        character.data.currentItem = null;
        currentSelectedSlot = Optionable<byte>.None;
        if (held != null) Destroy(held.gameObject);
    }

    [PunRPC]
    public void DestroyHeldItemRpc()
    {
        if (currentSelectedSlot.IsSome) character.player?.GetItemSlot(currentSelectedSlot.Value)?.EmptyOut();
        UnequipAll();
    }

    [PunRPC]
    public void DropItemRpc(byte slotID)
    {
        DropItemFromSlotRPC(slotID, transform.position + transform.forward);
    }

    /// <summary>Empties the slot and puts the item on the ground in front of the character.</summary>
    [PunRPC]
    public void DropItemFromSlotRPC(byte slotID, Vector3 spawnPosition)
    {
        ItemSlot slot = character.player?.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        Item prefab = slot.prefab;
        if (currentSelectedSlot.IsSome && currentSelectedSlot.Value == slotID) UnequipAll();
        slot.EmptyOut();
        Instantiate(prefab, spawnPosition, Quaternion.identity);
    }
}

public class Backpack : Item
{
    public readonly List<Item> stashed = new List<Item>();
    public Character openedBy;

    /// <summary>Puts the backpack on: it goes into the interactor's backpack slot.</summary>
    public void Wear(Character interactor)
    {
        if (interactor?.player == null || !interactor.player.backpackSlot.IsEmpty()) return;
        interactor.player.backpackSlot.SetItem(this, data);
        gameObject.SetActive(false);
    }

    /// <summary>Opens the backpack for the interactor.</summary>
    public override void Interact(Character interactor)
    {
        openedBy = interactor;
    }

    /// <summary>Moves the interactor's held item into the backpack.</summary>
    public void Stash(Character interactor, byte backpackSlotID)
    {
        Item held = interactor?.data.currentItem;
        if (held == null) return;
        stashed.Add(held);
        interactor.refs.items.DestroyHeldItemRpc();
    }
}

public class CharacterBackpackHandler : MonoBehaviour
{
    public Backpack backpack;

    public void StashInBackpack(Character interactor, byte backpackSlotID)
    {
        backpack?.Stash(interactor, backpackSlotID);
    }
}

// ---------------------------------------------------------------------------------------------
// Item actions: each runs when its item's primary cast finishes, on the item's holder.
// ---------------------------------------------------------------------------------------------
public class ItemActionBase : MonoBehaviour
{
    public Item item;

    protected Character character => item != null ? item.holderCharacter : null;

    protected virtual void Awake()
    {
        item = GetComponent<Item>() ?? GetComponentInParent<Item>();
        if (item != null) item.OnPrimaryFinishedCast += RunAction;
    }

    public virtual void RunAction()
    {
    }
}

public class Action_Consume : ItemActionBase
{
    public override void RunAction()
    {
        item.StartCoroutine(item.ConsumeDelayed());
    }
}

public class Action_ConsumeAndSpawn : ItemActionBase
{
    public Item itemToSpawn;

    public override void RunAction()
    {
        Character holder = character;
        item.StartCoroutine(item.ConsumeDelayed());
        if (itemToSpawn != null && holder?.player != null) holder.player.AddItem(itemToSpawn.itemID, null, out _);
    }
}

public class Action_ModifyStatus : ItemActionBase
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float changeAmount;

    public override void RunAction()
    {
        var afflictions = character?.refs.afflictions;
        if (afflictions == null) return;
        if (changeAmount < 0f) afflictions.SubtractStatus(statusType, -changeAmount);
        else afflictions.AddStatus(statusType, changeAmount);
    }
}

public class Action_RestoreHunger : ItemActionBase
{
    public float restorationAmount = 0.2f;

    public override void RunAction()
    {
        character?.refs.afflictions?.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, restorationAmount);
    }
}

public class Action_GiveExtraStamina : ItemActionBase
{
    public float amount = 0.25f;

    public override void RunAction()
    {
        character?.AddExtraStamina(amount);
    }
}

public class Action_ApplyInfiniteStamina : ItemActionBase
{
    public float buffTime = 5f;

    public override void RunAction()
    {
        character?.refs.afflictions?.AddAffliction(new Affliction_InfiniteStamina(buffTime));
    }
}

public class Action_ClearAllStatus : ItemActionBase
{
    public bool excludeCurse = true;

    public override void RunAction()
    {
        character?.refs.afflictions?.ClearAllStatus(excludeCurse);
    }
}

public class Action_ApplyAffliction : ItemActionBase
{
    public Affliction affliction;
    public Affliction[] extraAfflictions;

    public override void RunAction()
    {
        if (affliction != null) character?.refs.afflictions?.AddAffliction(affliction);
    }
}

public class Action_ReduceUses : ItemActionBase
{
    public bool consumeOnFullyUsed = true;

    public override void RunAction()
    {
        ReduceUsesRPC();
    }

    [PunRPC]
    public void ReduceUsesRPC()
    {
        var uses = item.GetData<OptionableIntItemData>(DataEntryKey.Uses);
        if (!uses.HasData)
        {
            uses.HasData = true;
            uses.Value = item.totalUses;
        }
        uses.Value--;
        if (uses.Value <= 0 && consumeOnFullyUsed) item.StartCoroutine(item.ConsumeDelayed());
    }
}

/// <summary>Shoots a dart at whatever the holder aims at; here it records the shot.</summary>
public class Action_RaycastDart : ItemActionBase
{
    public int shotsFired;

    public override void RunAction()
    {
        shotsFired++;
    }
}

public class Action_PlayAnimation : ItemActionBase
{
    public string animationName;
}

public class ItemUseFeedback : MonoBehaviour
{
    public string useAnimation;
    public SFX_Instance sfxUsed;
}

public class Action_Spawn : ItemActionBase { }
public class Action_Balloon : ItemActionBase { }
public class Action_AskBingBong : ItemActionBase
{
    public SFX_Instance squeak;
    public SFX_Instance shake;
}
public class Action_BecomeSkeleton : ItemActionBase { }
public class Action_Die : ItemActionBase { }
public class Action_WarpRandomly : ItemActionBase { }
public class Action_WarpToBiome : ItemActionBase { }
public class Action_WarpToRandomPlayer : ItemActionBase { }
public class Balloon : MonoBehaviour { }

public enum Rarity { Common, Uncommon, Rare, Epic, Legendary, Call, Treasure }

public class LootData : MonoBehaviour
{
    public Rarity Rarity;
}
public class Constructable : MonoBehaviour { }

public class ItemCooking : MonoBehaviour
{
    public int preCooked;
    public bool wreckWhenCooked;
    public bool canBeCooked = true;
}

namespace Peak
{
    public class Action_HealingGem : ItemActionBase { }
}
