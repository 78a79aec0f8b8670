/*
 * Grants items, shares class choices and relays a few character effects between players over
 * Photon RPCs, with one instance of this component per character object. Starter items come from
 * Start (owner only) or TriggerStartItems. Either runs GiveItemsRoutine, which waits for the
 * inventory and a hat name and then calls GiveItemsLocally. GiveItemsLocally counts what is
 * already carried and calls GiveItemNetworkSafe once per missing copy. GiveItemNetworkSafe writes
 * the inventory directly when offline or master; otherwise it uses InstantiateAndGrab or sends
 * RPC_RequestAddItem to the master. Class names live in one static actor-number map, written by
 * RPC_SyncClassActivation and read by GetPlayerClass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Zorro.Core.Serizalization;

namespace PeakClassMod.Handlers
{
    /// <summary>
    /// Exposes both static helpers (item grants, inventory counting, class lookup) and per-instance
    /// RPC receivers; the RPCs are sent through this object's own photonView.
    /// </summary>
    public class ClassModNetwork : MonoBehaviourPun
    {
        private Character _character;
        /// <summary>
        /// Set to true just before GiveItemsLocally runs from the routine, so a character gets
        /// starter items once per instance until ResetGivenItems clears it.
        /// </summary>
        private bool _hasGivenItemsForThisInstance = false;

        /// <summary>
        /// Static, so every instance shares one map keyed by Photon actor number; entries are
        /// overwritten by RPC_SyncClassActivation and removed by OnDestroy or ClearPlayerCache.
        /// </summary>
        private static Dictionary<int, string> _networkClasses = new Dictionary<int, string>();

        private void Awake()
        {
            // Extra copies on the same object destroy themselves before caching anything, so RPCs
            // and item grants run through a single instance.
            if (GetComponents<ClassModNetwork>().Length > 1)
            {
                UnityEngine.Object.Destroy(this);
                return;
            }
            _character = GetComponent<Character>();
            // Refreshes the PhotonView's cached list of RPC receivers so the [PunRPC] methods of
            // this component are found.
            GetComponent<PhotonView>()?.RefreshRpcMonoBehaviourCache();
        }

        private void Start()
        {
            // Only the owning client distributes starter items; remote copies of the character
            // never start the routine here.
            if (this.photonView != null && this.photonView.IsMine && !_hasGivenItemsForThisInstance)
            {
                StartCoroutine(GiveItemsRoutine());
            }
        }

        private void OnDestroy()
        {
            // Dropping the owner's entry makes GetPlayerClass return "None" for that actor until a
            // new class broadcast arrives.
            if (_character?.photonView?.Owner != null)
            {
                _networkClasses.Remove(_character.photonView.Owner.ActorNumber);
            }
        }

        public static void ClearPlayerCache(int actorNumber)
        {
            _networkClasses.Remove(actorNumber);
        }

        public static string GetPlayerClass(Character ch)
        {
            // Yields "None" for a null character, an ownerless view or an actor that never
            // broadcast a class.
            if (ch?.photonView?.Owner != null && _networkClasses.TryGetValue(ch.photonView.Owner.ActorNumber, out string className))
            {
                return className;
            }
            return "None";
        }

        /// <summary>
        /// Grants an item to a character in a network-compatible way.
        /// </summary>
        /// <param name="ch">The character to grant the item to.</param>
        /// <param name="itemID">The runtime database ID of the item.</param>
        /// <param name="specificSlot">Optional specific dynamic slot ID (0, 1, or 2).</param>
        public static void GiveItemNetworkSafe(Character ch, ushort itemID, byte? specificSlot = null)
        {
            // Has three routes. Offline or master writes the inventory here. A client facing a
            // master with no class entry uses InstantiateAndGrab. Any other client sends
            // RPC_RequestAddItem to the master.
            if (ch == null) return;

            bool isOffline = !PhotonNetwork.InRoom;
            bool isMasterClient = PhotonNetwork.IsMasterClient;

            // Outside a room there is no master to ask, so the local inventory is edited directly,
            // exactly as the master does.
            if (isOffline || isMasterClient)
            {
                // The Player is resolved in order: the character's own reference, then the view
                // owner's actor number, then the local player for a local character.
                Player p = ch.player;
                if (p == null && ch.photonView != null && ch.photonView.OwnerActorNr > 0)
                {
                    p = PlayerHandler.GetPlayer(ch.photonView.OwnerActorNr);
                }
                if (p == null && ch.IsLocal)
                {
                    p = Player.localPlayer;
                }

                if (p != null)
                {
                    // The slot is overwritten directly only when it is within itemSlots. Without a
                    // slot, or with one out of range, the method falls through to AddItem, which
                    // picks the slot itself.
                    if (specificSlot.HasValue && p.itemSlots != null && specificSlot.Value < p.itemSlots.Length)
                    {
                        if (ch.refs?.items != null)
                        {
                            // A held item in the slot being replaced is destroyed first;
                            // exceptions are swallowed so the grant still proceeds.
                            if (ch.data?.currentItem != null && ch.refs.items.currentSelectedSlot.IsSome && ch.refs.items.currentSelectedSlot.Value == specificSlot.Value)
                            {
                                try { ch.refs.items.DestroyHeldItemRpc(); } catch { }
                            }
                        }

                        // Backpacks never go into a regular slot this way; they take the AddItem
                        // route below.
                        if (ItemDatabase.TryGetItem(itemID, out Item targetItem) && !(targetItem is Backpack))
                        {
                            ItemSlot slot = p.GetItemSlot(specificSlot.Value);
                            if (slot != null)
                            {
                                // A fresh instance record with a new Guid is registered before
                                // SetItem, so the slot points to registered data.
                                ItemInstanceData instanceData = new ItemInstanceData(Guid.NewGuid());
                                ItemInstanceDataHandler.AddInstanceData(instanceData);
                                slot.SetItem(targetItem, instanceData);

                                // Offline this is false, so nothing is sent; as master the whole
                                // serialized inventory is pushed to every other client.
                                if (PhotonNetwork.IsMasterClient)
                                {
                                    byte[] data = IBinarySerializable.ToManagedArray(new InventorySyncData(p.itemSlots, p.backpackSlot, p.tempFullSlot));
                                    p.photonView.RPC("SyncInventoryRPC", Photon.Pun.RpcTarget.Others, new object[] { data, true });
                                }
                                try { p.itemsChangedAction?.Invoke(p.itemSlots); } catch { }

                                try { GUIManager.instance?.UpdateItems(); } catch { }

                                // The new item is equipped only when the character is not
                                // climbing, so a climb is not interrupted by a slot change.
                                if (!(ch.data != null && ch.data.isClimbingAnything))
                                {
                                    if (ch.refs?.items != null)
                                    {
                                        ch.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.Some(specificSlot.Value));
                                    }
                                }
                                PeakClassModPlugin.Log?.LogInfo($"[ClassModNetwork] Transmuted slot {specificSlot.Value} directly into {targetItem.name} for {ch.name}");
                                return;
                            }
                        }
                    }

                    // The return value is only logged; a failed add, for example with no free
                    // slot, does nothing else.
                    bool added = p.AddItem(itemID, null, out _);
                    try { GUIManager.instance?.UpdateItems(); } catch { }
                    PeakClassModPlugin.Log?.LogInfo($"[ClassModNetwork] (Master/Local) Granted item ID {itemID} to {ch.name} (success: {added})");
                    return;
                }
                else
                {
                    PeakClassModPlugin.Log?.LogWarning($"[ClassModNetwork] GiveItemNetworkSafe: Player object not found for {ch.name}");
                }
            }
            else
            {
                // A client cannot write slots, but it still destroys its own held item in the
                // target slot before asking for the replacement.
                if (specificSlot.HasValue)
                {
                    if (ch.refs?.items != null)
                    {
                        if (ch.data?.currentItem != null && ch.refs.items.currentSelectedSlot.IsSome && ch.refs.items.currentSelectedSlot.Value == specificSlot.Value)
                        {
                            try { ch.refs.items.DestroyHeldItemRpc(); } catch { }
                        }
                    }
                }

                // When the master has no entry in the class map, the item is spawned and grabbed
                // through the game's own helper instead of the RPC. That route ignores
                // specificSlot.
                if (PhotonNetwork.MasterClient != null && !_networkClasses.ContainsKey(PhotonNetwork.MasterClient.ActorNumber))
                {
                    if (ItemDatabase.TryGetItem(itemID, out Item vanillaItem))
                    {
                        if (GameUtils.instance != null)
                        {
                            GameUtils.instance.InstantiateAndGrab(vanillaItem, ch, 0);
                            PeakClassModPlugin.Log?.LogInfo($"[ClassModNetwork] (Client -> Vanilla Master) Used GameUtils.InstantiateAndGrab for {vanillaItem.name} (ID: {itemID})");
                            return;
                        }
                    }
                }
                ClassModNetwork networkComp = ch.GetComponent<ClassModNetwork>();
                if (networkComp != null && networkComp.photonView != null)
                {
                    // The item ID is widened to int, and a missing slot is sent as -1.
                    // RPC_RequestAddItem reads -1 as "no specific slot". With no ClassModNetwork
                    // on the character, nothing is sent.
                    networkComp.photonView.RPC("RPC_RequestAddItem", RpcTarget.MasterClient, ch.photonView.ViewID, (int)itemID, specificSlot.HasValue ? specificSlot.Value : -1);
                    PeakClassModPlugin.Log?.LogInfo($"[ClassModNetwork] (Client) Sent RPC_RequestAddItem for item ID {itemID} (slot: {specificSlot}) to MasterClient");
                }
            }
        }

        /// <summary>
        /// Runs the master's side of a client request: it resolves the target Player and Character,
        /// overwrites the requested slot or calls AddItem, then syncs the inventory and notifies
        /// the owner.
        /// </summary>
        [Photon.Pun.PunRPC]
        public void RPC_RequestAddItem(int targetViewID, int itemID, int slotID, Photon.Pun.PhotonMessageInfo info)
        {
            // Non-master receivers ignore the call, so only one client ever changes the inventory.
            if (!PhotonNetwork.IsMasterClient) return;
            try
            {
                // -1 marks an unknown sender; the view-owner check below then accepts any owner.
                int senderActorNr = info.Sender != null ? info.Sender.ActorNumber : -1;
                PeakClassModPlugin.Log?.LogInfo($"[ClassModNetwork] MasterClient received RPC_RequestAddItem from Actor {senderActorNr} for item ID {itemID} (targetViewID: {targetViewID}, slotID: {slotID})");

                Player targetPlayer = null;

                if (senderActorNr > 0)
                {
                    targetPlayer = PlayerHandler.GetPlayer(senderActorNr);
                }

                Character targetCharacter = null;
                if (targetViewID > 0)
                {
                    PhotonView netView = PhotonView.Find(targetViewID);
                    if (netView != null)
                    {
                        int nr = netView.OwnerActorNr;
                        // OwnerActorNr can be 0 or less, so the owner's ActorNumber is tried as a
                        // second source.
                        if (nr <= 0 && netView.Owner != null) nr = netView.Owner.ActorNumber;
                        // The named view is used only when its owner is the sender. Example: actor
                        // 3 names a view owned by actor 5; targetCharacter stays null and is
                        // resolved from actor 3 at the next step.
                        if (senderActorNr <= 0 || nr == senderActorNr)
                        {
                            targetCharacter = netView.GetComponent<Character>();
                            if (targetPlayer == null && nr > 0)
                            {
                                targetPlayer = PlayerHandler.GetPlayer(nr);
                            }
                        }
                        else
                        {
                            PeakClassModPlugin.Log?.LogWarning($"[ClassModNetwork] RPC_RequestAddItem: View {targetViewID} is not owned by Actor {senderActorNr}, using the sender's own character.");
                        }
                    }
                }

                if (targetCharacter == null && info.Sender != null)
                {
                    targetCharacter = PlayerHandler.GetPlayerCharacter(info.Sender);
                }

                // Last fallback for the Player: the resolved character's own player reference.
                if (targetPlayer == null && targetCharacter != null)
                {
                    targetPlayer = targetCharacter.player;
                }

                if (targetPlayer != null)
                {
                    // slotID -1, or any index outside itemSlots, skips slot replacement and uses
                    // AddItem.
                    if (slotID >= 0 && targetPlayer.itemSlots != null && slotID < targetPlayer.itemSlots.Length)
                    {
                        if (ItemDatabase.TryGetItem((ushort)itemID, out Item targetItem) && !(targetItem is Backpack))
                        {
                            if (targetCharacter != null)
                            {
                                if (targetCharacter.refs?.items != null)
                                {
                                    if (targetCharacter.data?.currentItem != null && targetCharacter.refs.items.currentSelectedSlot.IsSome && targetCharacter.refs.items.currentSelectedSlot.Value == (byte)slotID)
                                    {
                                        // The held item in the target slot is destroyed on the
                                        // master's side before the slot is overwritten.
                                        try { targetCharacter.refs.items.DestroyHeldItemRpc(); } catch { }
                                    }
                                }
                            }

                            ItemSlot slot = targetPlayer.GetItemSlot((byte)slotID);
                            if (slot != null)
                            {
                                ItemInstanceData instanceData = new ItemInstanceData(Guid.NewGuid());
                                ItemInstanceDataHandler.AddInstanceData(instanceData);
                                slot.SetItem(targetItem, instanceData);

                                // Unlike the offline path, the master always broadcasts the full
                                // inventory after the change.
                                byte[] data = IBinarySerializable.ToManagedArray(new InventorySyncData(targetPlayer.itemSlots, targetPlayer.backpackSlot, targetPlayer.tempFullSlot));
                                targetPlayer.photonView.RPC("SyncInventoryRPC", Photon.Pun.RpcTarget.Others, new object[] { data, true });
                                try { targetPlayer.itemsChangedAction?.Invoke(targetPlayer.itemSlots); } catch { }

                                if (targetCharacter != null)
                                {
                                    if (targetCharacter.refs?.view != null)
                                    {
                                        if (targetPlayer.photonView?.Owner != null)
                                        {
                                            // Only the owning client receives OnPickupAccepted,
                                            // carrying the slot index that was filled.
                                            targetCharacter.refs.view.RPC("OnPickupAccepted", targetPlayer.photonView.Owner, new object[] { (byte)slotID });
                                        }
                                    }
                                }
                                PeakClassModPlugin.Log?.LogInfo($"[ClassModNetwork] MasterClient transmuted slot {slotID} directly into {targetItem.name} for Actor {senderActorNr}");
                                return;
                            }
                        }
                    }

                    // AddItem reports the slot it used, and that slot ID is sent to the owner in
                    // OnPickupAccepted.
                    bool success = targetPlayer.AddItem((ushort)itemID, null, out ItemSlot addedSlot);
                    if (success && addedSlot != null && targetCharacter != null)
                    {
                        if (targetCharacter.refs?.view != null)
                        {
                            if (targetPlayer.photonView?.Owner != null)
                            {
                                targetCharacter.refs.view.RPC("OnPickupAccepted", targetPlayer.photonView.Owner, new object[] { addedSlot.itemSlotID });
                            }
                        }
                    }
                    PeakClassModPlugin.Log?.LogInfo($"[ClassModNetwork] MasterClient executed AddItem ID {itemID} for Actor {senderActorNr} (Success: {success})");
                }
                else
                {
                    PeakClassModPlugin.Log?.LogWarning($"[ClassModNetwork] RPC_RequestAddItem: Could not resolve Player for Actor {senderActorNr} / View {targetViewID}!");
                }
            }
            catch (Exception ex)
            {
                // Any failure while resolving or granting is logged as a warning and never
                // rethrown to Photon.
                PeakClassModPlugin.Log?.LogWarning($"[ClassModNetwork] RPC_RequestAddItem error: {ex.Message}");
            }
        }

        /// <summary>
        /// Inside a room every client, this one included, destroys the stove through the RPC;
        /// outside a room only the local scene changes.
        /// </summary>
        public void BroadcastDestroyPlacedStove(Vector3 pos)
        {
            if (this.photonView != null && PhotonNetwork.InRoom)
            {
                this.photonView.RPC("RPC_DestroyPlacedStoveAt", RpcTarget.All, pos);
            }
            else
            {
                DestroyStoveNear(pos);
            }
        }

        [Photon.Pun.PunRPC]
        public void RPC_DestroyPlacedStoveAt(Vector3 pos)
        {
            DestroyStoveNear(pos);
        }

        /// <summary>
        /// Each Campfire marked as a placed stove within 2.5 units of pos is destroyed, so one call
        /// can remove several. Example: a stove 2.4 units away is removed, one at 2.5 stays.
        /// </summary>
        private static void DestroyStoveNear(Vector3 pos)
        {
            try
            {
                // Scans the whole scene on each call.
                Campfire[] all = UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None);
                foreach (Campfire cf in all)
                {
                    if (cf != null && CookHandler.IsPlacedStove(cf) && Vector3.Distance(cf.transform.position, pos) < 2.5f)
                    {
                        UnityEngine.Object.Destroy(cf.gameObject);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// AllBuffered keeps the call on the server, so players who join later still receive it.
        /// The key sent is the local player's actor number, whichever character's view sends it.
        /// </summary>
        public void BroadcastClass(string className)
        {
            if (this.photonView != null && PhotonNetwork.InRoom)
            {
                this.photonView.RPC("RPC_SyncClassActivation", RpcTarget.AllBuffered, className, PhotonNetwork.LocalPlayer.ActorNumber);
            }
        }

        /// <summary>
        /// Clearing the flag lets the next routine run distribute starter items again.
        /// </summary>
        public void ResetGivenItems()
        {
            _hasGivenItemsForThisInstance = false;
        }

        /// <summary>
        /// Starts the routine without checking ownership; the flag and airport checks inside the
        /// routine still apply.
        /// </summary>
        public void TriggerStartItems()
        {
            StartCoroutine(GiveItemsRoutine());
        }

        private IEnumerator GiveItemsRoutine()
        {
            // Gives the character and inventory a short head start before polling.
            yield return new WaitForSeconds(0.8f);
            if (_character == null)
            {
                _character = GetComponent<Character>();
            }

            // Polls every 0.1 s for up to 12 s (about 120 checks) until itemSlots exists and is
            // non-empty. After the timeout it carries on anyway.
            float timeout = 12.0f;
            while (timeout > 0f)
            {
                if (_character?.player != null && _character.player.itemSlots != null && _character.player.itemSlots.Length > 0)
                    break;
                timeout -= 0.1f;
                yield return new WaitForSeconds(0.1f);
            }

            string myHatName = "None";
            // Polls for up to 4 s in 0.15 s steps, ignoring "None" and "Unknown", so a hat that
            // loads late is still picked up.
            float hatTimeout = 4.0f;
            while (hatTimeout > 0f)
            {
                if (PeakClassMod.Utils.HatUtils.TryGetHatName(_character, out string hName) && !string.IsNullOrEmpty(hName) && hName != "None" && hName != "Unknown")
                {
                    myHatName = hName;
                    break;
                }
                hatTimeout -= 0.15f;
                yield return new WaitForSeconds(0.15f);
            }

            // A final try accepts whatever name HatUtils returns, including "Unknown".
            if (myHatName == "None" && PeakClassMod.Utils.HatUtils.TryGetHatName(_character, out string fallbackName))
            {
                myHatName = fallbackName;
            }

            // Checked after the waits, so when two routines overlap, the first to reach this point
            // sets the flag and the other exits here.
            if (_hasGivenItemsForThisInstance) yield break;

            // Exits without setting the flag, so a later trigger can still distribute items once
            // the run starts.
            if (_character != null && _character.inAirport)
            {
                PeakClassModPlugin.Log?.LogInfo("[ClassModNetwork] Player is in Airport - skipping starter items distribution until run starts.");
                yield break;
            }

            _hasGivenItemsForThisInstance = true;
            PeakClassModPlugin.Log?.LogInfo($"[ClassModNetwork] Distributing starter items for hat '{myHatName}' to {_character.name} (IsLocal: {_character.IsLocal}, IsMasterClient: {PhotonNetwork.IsMasterClient})");
            GiveItemsLocally(myHatName);
        }

        private void Update()
        {
            // Only the local character reacts to keys.
            if (_character == null || !_character.IsLocal || _character.player == null) return;

            if (Input.GetKeyDown(KeyCode.F8))
            {
                // F8 empties tempFullSlot by hand, as GiveItemsLocally does before and after
                // granting.
                if (_character.player.tempFullSlot != null && !_character.player.tempFullSlot.IsEmpty())
                {
                    _character.player.tempFullSlot.EmptyOut();
                    PeakClassModPlugin.Log?.LogInfo("[ClassMod] Slot 0 (tempFullSlot) purgé par l'utilisateur (F8).");
                }
            }
        }

        /// <summary>
        /// Tops up the inventory to the counts in the hat's start list. Items already carried count
        /// toward the total, so calling it again does not duplicate them.
        /// </summary>
        public void GiveItemsLocally(string hatName)
        {
            if (_character?.player == null) return;

            if (_character.inAirport)
            {
                PeakClassModPlugin.Log?.LogInfo("[ClassModNetwork] GiveItemsLocally: blocked because player is in Airport.");
                return;
            }

            // tempFullSlot is emptied before granting and again at the end.
            if (_character.player.tempFullSlot != null && !_character.player.tempFullSlot.IsEmpty())
            {
                _character.player.tempFullSlot.EmptyOut();
            }

            List<string> items = PeakClassModPlugin.BuildStartItemsByHatName(hatName);
            if (items == null || items.Count == 0) return;

            // Duplicates are tallied case-insensitively. Example: ["Rope", "rope", "Bandage"]
            // becomes Rope→2, Bandage→1.
            Dictionary<string, int> itemCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string itemName in items)
            {
                if (!itemCounts.ContainsKey(itemName))
                {
                    itemCounts[itemName] = 0;
                }
                itemCounts[itemName]++;
            }

            foreach (var kvp in itemCounts)
            {
                string itemName = kvp.Key;
                int requiredCount = kvp.Value;

                // The cache lookup is tried first. If it fails, the first database item whose name
                // contains itemName (case-insensitive), in lookup order, is used. Names with no
                // match are skipped.
                Item item = PeakClassMod.Utils.ItemCache.Get(itemName);
                if (item == null)
                {
                    ItemDatabase db = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
                    if (db != null && db.itemLookup != null)
                    {
                        foreach (var kv in db.itemLookup)
                        {
                            if (kv.Value != null && kv.Value.name.IndexOf(itemName, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                item = kv.Value;
                                break;
                            }
                        }
                    }
                }

                if (item == null) continue;

                // A database ID of 0 is treated as not found, and the item's own itemID is used
                // instead.
                ushort itemID = PeakClassMod.Utils.ItemCache.GetDatabaseID(item);
                if (itemID == 0)
                {
                    itemID = item.itemID;
                }

                int currentCount = ClassModNetwork.CountItemInInventory(_character, itemID, itemName);
                // Only the shortfall is granted. Example: 2 required, 1 carried gives 1; if 3 are
                // carried the result is negative and the loop never runs.
                int countToGive = requiredCount - currentCount;

                for (int i = 0; i < countToGive; i++)
                {
                    // Each copy is granted only when some regular slot is empty and HasEmptySlot
                    // accepts the item; otherwise that copy is skipped without retry.
                    bool hasEmptySlot = false;
                    if (_character.player.itemSlots != null)
                    {
                        for (int j = 0; j < _character.player.itemSlots.Length; j++)
                        {
                            if (_character.player.itemSlots[j] != null && _character.player.itemSlots[j].IsEmpty())
                            {
                                hasEmptySlot = true;
                                break;
                            }
                        }
                    }

                    if (hasEmptySlot && _character.player.HasEmptySlot(itemID))
                    {
                        // No slot is passed, so the grant goes through AddItem or the client
                        // request path.
                        ClassModNetwork.GiveItemNetworkSafe(_character, itemID);
                        PeakClassModPlugin.Log?.LogInfo($"[ClassMod] Given starter item '{itemName}' (ID: {itemID}) ({i + 1}/{countToGive}) to {_character.name}");
                    }
                }
            }

            if (_character.player.tempFullSlot != null && !_character.player.tempFullSlot.IsEmpty())
            {
                _character.player.tempFullSlot.EmptyOut();
            }

            try { GUIManager.instance?.UpdateItems(); } catch { }
        }

        /// <summary>
        /// Counts an item as matching when its ID equals itemID or its name contains itemName,
        /// ignoring case. So "Rope" also matches any longer name containing "Rope".
        /// </summary>
        public static int CountItemInInventory(Character ch, ushort itemID, string itemName)
        {
            if (ch == null || ch.player == null) return 0;
            int count = 0;

            // The held item is counted only when its slot is not one of those counted below.
            ItemSlot heldSlot = ch.refs?.items != null && ch.refs.items.currentSelectedSlot.IsSome ? ch.player.GetItemSlot(ch.refs.items.currentSelectedSlot.Value) : null;
            if (ch.data != null && ch.data.currentItem != null && (heldSlot == null || heldSlot == ch.player.tempFullSlot))
            {
                if (ch.data.currentItem.itemID == itemID || ch.data.currentItem.name.IndexOf(itemName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    count++;
                }
            }

            if (ch.player.itemSlots != null)
            {
                // Each regular slot counts at most once; the continue prevents the prefab-name
                // check from counting the same slot again.
                foreach (var slot in ch.player.itemSlots)
                {
                    if (slot != null && !slot.IsEmpty())
                    {
                        if (slot.prefab != null)
                        {
                            if (slot.prefab.itemID == itemID || slot.prefab.name.IndexOf(itemName, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                count++;
                                continue;
                            }
                        }
                        string pn = slot.GetPrefabName();
                        if (!string.IsNullOrEmpty(pn) && pn.IndexOf(itemName, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            count++;
                        }
                    }
                }
            }

            // The backpack slot adds at most one.
            if (ch.player.backpackSlot != null && !ch.player.backpackSlot.IsEmpty())
            {
                if (ch.player.backpackSlot.prefab != null)
                {
                    if (ch.player.backpackSlot.prefab.itemID == itemID || ch.player.backpackSlot.prefab.name.IndexOf(itemName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        count++;
                        return count;
                    }
                }
                string bn = ch.player.backpackSlot.GetPrefabName();
                if (!string.IsNullOrEmpty(bn) && bn.IndexOf(itemName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    count++;
                }
            }

            return count;
        }

        public static bool HasItemInInventory(Character ch, ushort itemID, string itemName)
        {
            return CountItemInInventory(ch, itemID, itemName) > 0;
        }

        /// <summary>
        /// Outside a room nothing happens; inside one, the buffered RPC also reaches players who
        /// join later.
        /// </summary>
        public void RequestDestroyObject(int viewID)
        {
            if (this.photonView != null && PhotonNetwork.InRoom)
            {
                this.photonView.RPC("RPC_DestroyObject", RpcTarget.AllBuffered, viewID);
            }
        }

        [Photon.Pun.PunRPC]
        public void RPC_DestroyObject(int viewID)
        {
            try
            {
                PhotonView view = PhotonView.Find(viewID);
                if (view != null)
                {
                    // The owner destroys the object over the network. Other clients hide it at
                    // once, and the master also destroys it.
                    if (view.IsMine)
                    {
                        PhotonNetwork.Destroy(view.gameObject);
                    }
                    else
                    {
                        view.gameObject.SetActive(false);
                        if (PhotonNetwork.IsMasterClient)
                        {
                            PhotonNetwork.Destroy(view.gameObject);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Each receiving client lowers Injury on its copy of this character by amount.
        /// </summary>
        [Photon.Pun.PunRPC]
        public void RPC_ApplyWolfHeal(float amount)
        {
            if (_character == null) _character = GetComponent<Character>();
            _character?.refs?.afflictions?.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, amount, false, false);
        }

        /// <summary>
        /// Each receiving client adds amount of Injury to this character through AfflictionHelper.
        /// </summary>
        [Photon.Pun.PunRPC]
        public void RPC_ApplyWolfDamage(float amount)
        {
            if (_character == null) _character = GetComponent<Character>();
            PeakClassMod.Utils.AfflictionHelper.AddStatus(_character, CharacterAfflictions.STATUSTYPE.Injury, amount, false, true, true, true, false);
        }

        /// <summary>
        /// Pulses this character green for 1.5 s on each receiving client.
        /// </summary>
        [Photon.Pun.PunRPC]
        public void ShowMedicHealEffectRPC(int healsRemaining)
        {
            if (_character == null) _character = GetComponent<Character>();
            if (_character?.refs?.customization != null)
            {
                _character.refs.customization.PulseStatus(new Color(0.2f, 1.0f, 0.4f, 1.0f), 1.5f);
            }
        }

        /// <summary>
        /// The last broadcast for an actor wins; earlier values are overwritten.
        /// </summary>
        [Photon.Pun.PunRPC]
        public void RPC_SyncClassActivation(string className, int actorNumber)
        {
            _networkClasses[actorNumber] = className;
        }
    }
}
