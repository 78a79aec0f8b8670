/*
 * Runs the local player's two gambles and the on-screen prompt that shows their state. Each frame,
 * Update checks that the character is local and playing the jester class, resets actions that ran
 * too long, refreshes the prompt, and then starts a wheel roll on T or a coin flip on Y or V. A
 * roll pays its cost, picks the winning card and deletes the held item before the JesterRouletteUI
 * animation starts. OnRollComplete then applies the card when the UI calls back; a coin flip hands
 * its outcome to OnCoinFlipComplete in the same way. The busy flags, _pendingCard and the last-use
 * times are shared by all these paths, and they decide when a new attempt is allowed.
 */
using System;
using System.Collections.Generic;
#nullable enable
using System.Linq;
using BepInEx;
using HarmonyLib;
using Peak.Afflictions;
using Zorro.Core;
using Photon.Pun;
using PeakClassMod.Utils;
using UnityEngine;

namespace PeakClassMod.Handlers;

public class JesterHandler : MonoBehaviour
{
    /// <summary>
    /// Character on the same GameObject, set in Awake; every stamina, status, item and slot change
    /// below goes through it.
    /// </summary>
    private Character _character;

    // State tracking
    private float _rollStartTime;
    /// <summary>
    /// True from a successful TryStartRoll until OnRollComplete, a timeout or a class change clears
    /// it; while set, new key presses are ignored and the prompt shows the rolling text.
    /// </summary>
    private bool _isRolling;
    /// <summary>
    /// Both last-use times start at -100 so that at startup the elapsed time already exceeds the
    /// cooldowns. For example, with Time.time at 0, 0 - (-100) = 100, which is at least 60 and 120,
    /// so both actions show as ready at once.
    /// </summary>
    private float _lastRollTime = -100f;
    private float _lastCoinTime = -100f;
    private float _coinStartTime;
    private bool _isFlippingCoin;
    /// <summary>
    /// OnRollComplete reads it later as the preferred slot for the won item, because the bet item's
    /// slot is emptied and unselected before the spin starts.
    /// </summary>
    private byte _capturedSlot;      // Item slot captured at TryStartRoll
    /// <summary>
    /// Non-null only while a roll's result is still owed. OnRollComplete clears it first, so
    /// whichever path reaches it first applies the card and any later call does nothing. Those
    /// paths are the UI callback, the timeout, the class check and the error handler.
    /// </summary>
    private RouletteCardData _pendingCard; // Predetermined card for roulette

    // Roulette UI
    private JesterRouletteUI _rouletteUI;

    // UI
    private GameObject _uiContainer;
    private TMPro.TextMeshProUGUI _hudPromptText;

    /// <summary>
    /// Static, so the font search in CreateUI keeps running only until a font is found, and every
    /// handler instance then shares that font.
    /// </summary>
    private static TMPro.TMP_FontAsset _peakFont;

    private void Awake()
    {
        _character = GetComponent<Character>();
    }

    private void Start()
    {
        // The prompt is built first, and then the roulette component is found or added, so both
        // exist before the first Update that can use them.
        CreateUI();
        GetRouletteUI();
    }

    /// <summary>
    /// Finds or adds the JesterRouletteUI on this GameObject and caches it, so callers get a
    /// component even when Start has not run yet.
    /// </summary>
    private JesterRouletteUI GetRouletteUI()
    {
        if (_rouletteUI == null)
        {
            _rouletteUI = GetComponent<JesterRouletteUI>();
            if (_rouletteUI == null)
                _rouletteUI = gameObject.AddComponent<JesterRouletteUI>();
        }
        return _rouletteUI;
    }

    private void Update()
    {
        // Only the local player's handler reads keys and drives the prompt; handlers on other
        // players' characters stop here every frame.
        if (_character == null || !_character.IsLocal)
            return;

        // If class is NOT Jester, hide UI and stop all actions
        if (!ClassManager.IsJesterActive() && !PeakClassMod.Utils.ClassCheckUtil.IsJester(_character))
        {
            // Hide the Jester HUD prompt when not the Jester
            if (_uiContainer != null && _uiContainer.activeSelf)
                _uiContainer.SetActive(false);

            // If the class stops being jester partway through an action, a pending roll is still
            // settled, because the bet item is already gone. The winning item is given or the
            // hazard applied, both flags are cleared and the UI animations are cancelled.
            if (_isRolling || _isFlippingCoin || _pendingCard != null)
            {
                if (_pendingCard != null)
                    OnRollComplete(_pendingCard);
                _isRolling = false;
                _isFlippingCoin = false;
                _rouletteUI?.CancelAnimations();
            }
            return;
        }

        // --- WATCHDOG: Timeout watchdog for roll ---
        if (_isRolling && Time.time - _rollStartTime > 7.5f)
        {
            PeakClassModPlugin.Log?.LogError("[JesterHandler] Watchdog: Roll timeout triggered! Resetting state.");
            if (_pendingCard != null)
                OnRollComplete(_pendingCard);
            _isRolling = false;
        }

        // --- WATCHDOG: Timeout watchdog for coin flip ---
        if (_isFlippingCoin && Time.time - _coinStartTime > 5.5f)
        {
            PeakClassModPlugin.Log?.LogError("[JesterHandler] Watchdog: Coin flip timeout triggered! Resetting state.");
            _isFlippingCoin = false;
        }

        // Consolidated HUD update
        UpdateHUD();

        // The prompt has already been refreshed above, but a dead or passed-out character cannot
        // start either action.
        if (_character.data != null && (_character.data.dead || _character.data.passedOut || _character.data.fullyPassedOut))
            return;

        // T key = Slot Machine (randomized item pull)
        // Y or V key = Coin Tales (random coin buffs/debuffs)
        JesterRouletteUI ui = GetRouletteUI();
        // One busy check covers both actions, so a roll and a coin flip never start while either
        // is active. The UI's own IsBusy state is counted as well as the handler's flags.
        bool isBusy = _isRolling || _isFlippingCoin || (ui != null && ui.IsBusy);

        if (Input.GetKeyDown(KeyCode.T) && !isBusy)
        {
            TryStartRoll();
        }

        // V triggers the same coin flip as Y, although the prompt only names Y.
        if ((Input.GetKeyDown(KeyCode.Y) || Input.GetKeyDown(KeyCode.V)) && !isBusy)
        {
            TryStartCoinFlip();
        }
    }

    // =========================================================================
    //  SLOT MACHINE
    // =========================================================================
    private void TryStartRoll()
    {
        // Checks run before any cost is paid, in this order: UI busy, the 60 s cooldown, a held
        // item in a selected slot with player references present, and stamina above 0.05. A
        // rejected press therefore changes nothing.
        try
        {
            JesterRouletteUI ui = GetRouletteUI();
            if (ui != null && ui.IsBusy)
                return;

            if (Time.time - _lastRollTime < ClassBalance.JESTER_COOLDOWN)
                return;

            // Require a held item and valid references
            if (_character.data?.currentItem == null || _character.refs?.items == null ||
                !_character.refs.items.currentSelectedSlot.IsSome || _character.player == null)
                return;

            if (_character.data != null)
            {
                // At 0.05 stamina or less the roll is refused, but any higher amount is enough
                // even though the roll then takes 0.4.
                if (_character.data.currentStamina <= 0.05f)
                {
                    PeakClassModPlugin.Log?.LogWarning("[Jester] Not enough stamina to roll the wheel!");
                    return;
                }
            }

            // Get valid item pool
            var itemPoolStructs = GetValidItemPool();
            // An empty pool aborts before the slot is captured or any cost is taken, so the held
            // item is kept.
            if (itemPoolStructs.Count == 0)
            {
                PeakClassModPlugin.Log?.LogError("[JesterHandler] TryStartRoll aborted: valid item pool is empty.");
                return;
            }

            // Capture slot
            _capturedSlot = _character.refs.items.currentSelectedSlot.Value;

            // Consume stamina immediately (0.4 consumed per use)
            if (_character.data != null)
            {
                // Clamped at zero: starting from 0.3, the subtraction gives -0.1, which becomes 0.
                // sinceUseStamina is set to 0 together with it.
                _character.data.currentStamina = Mathf.Max(0f, _character.data.currentStamina - ClassBalance.JESTER_ROLL_STAMINA_COST);
                _character.data.sinceUseStamina = 0f;
            }

            // Apply 10% hunger per use
            if (!AfflictionHelper.AddStatus(_character, CharacterAfflictions.STATUSTYPE.Hunger, ClassBalance.JESTER_ROLL_HUNGER_COST, false, true, true, true, false))
            {
                // A failed hunger add is only logged; the roll continues with the stamina already
                // spent.
                PeakClassModPlugin.Log?.LogWarning("[JesterHandler] Hunger AddStatus returned false during TryStartRoll (airport or status locked?).");
            }
            // Bar refresh errors are swallowed so that a display failure cannot abort a roll whose
            // cost has already been paid.
            try { GUIManager.instance?.bar?.ChangeBar(); } catch { }

            // Determine winning card upfront
            RouletteCardData winningCard;
            float randChance = UnityEngine.Random.value;
            // The winner is fixed before the animation starts. Values below 0.15 give a hazard:
            // 0.12 picks a hazard and 0.40 picks an item, so about 15% of rolls are hazards.
            if (randChance < 0.15f) // 15% chance for Hazard
            {
                winningCard = RouletteCardData.RandomHazard();
            }
            else // Otherwise a random item from the pool
            {
                // The integer Range excludes its upper bound, so each index from 0 to Count-1 is
                // equally likely, and the card keeps the item's database key as its ID.
                var rngItem = itemPoolStructs[UnityEngine.Random.Range(0, itemPoolStructs.Count)];
                winningCard = RouletteCardData.ItemCard(rngItem.item, rngItem.id);
            }

            // Clear bet item
            RemoveBetItem(_capturedSlot);

            // Set only after the bet item has been removed; from here on a card is owed, and every
            // exit path reaches OnRollComplete with it.
            _pendingCard = winningCard;
            _rollStartTime = Time.time;
            _isRolling = true;

            PeakClassModPlugin.Log?.LogInfo("[Jester] Starting CS:GO Roulette! Winner will be: " + (winningCard.isHazard ? winningCard.hazardName : winningCard.item?.name + " [ID:" + winningCard.itemID + "]"));

            if (ui != null)
            {
                // The wheel display gets plain Item references, while the winning card carries the
                // database ID that is used to spawn the item.
                var itemPool = new List<Item>(itemPoolStructs.Count);
                for (int i = 0; i < itemPoolStructs.Count; i++)
                    itemPool.Add(itemPoolStructs[i].item);

                // The UI receives OnRollComplete as the callback to run when the spin ends.
                ui.StartRoll(itemPool, winningCard, OnRollComplete);
            }
            else
            {
                // Fallback instantly if UI is missing
                OnRollComplete(winningCard);
            }
        }
        catch (Exception ex)
        {
            PeakClassModPlugin.Log?.LogError($"[JesterHandler] TryStartRoll error: {ex}");
            // If the exception came after _pendingCard was stored, the card is still applied, so a
            // removed bet item is not lost without a result.
            if (_pendingCard != null)
                OnRollComplete(_pendingCard);
            _isRolling = false;
        }
    }

    /// <summary>
    /// Removes the item in slotId. If that slot is the one equipped, its primary and secondary use
    /// is cancelled first. The held object is then destroyed on every client through an RPC when in
    /// a room, or directly when offline. After that the inventory slot is emptied. Any error is
    /// logged and swallowed, so the roll goes on even if removal fails.
    /// </summary>
    private void RemoveBetItem(byte slotId)
    {
        try
        {
            CharacterItems characterItems = _character.refs.items;
            // Unequip if currently equipped
            if (characterItems.currentSelectedSlot.IsSome && characterItems.currentSelectedSlot.Value == slotId)
            {
                if (_character.data?.currentItem != null)
                {
                    _character.data.currentItem.CancelUsePrimary();
                    _character.data.currentItem.CancelUseSecondary();

                    // The RPC is sent only when in a room and the items view exists; otherwise the
                    // same method is called locally, so offline play also loses the held object.
                    if (PhotonNetwork.InRoom && characterItems.photonView != null)
                        characterItems.photonView.RPC("DestroyHeldItemRpc", RpcTarget.All);
                    else
                        characterItems.DestroyHeldItemRpc();
                }
            }
            // Empty the slot
            _character.player.EmptySlot(Zorro.Core.Optionable<byte>.Some(slotId), true);
            // The selection is checked again after the slot is emptied; if it still points at this
            // slot, equipping None leaves the character holding nothing.
            if (characterItems.currentSelectedSlot.IsSome && characterItems.currentSelectedSlot.Value == slotId)
                characterItems.EquipSlot(Zorro.Core.Optionable<byte>.None);
            // Update UI
            try { GUIManager.instance?.UpdateItems(); } catch { }
        }
        catch (Exception ex)
        {
            PeakClassModPlugin.Log?.LogError($"[JesterHandler] RemoveBetItem error: {ex}");
        }
    }

    /// <summary>
    /// Settles a roll exactly once. A hazard adds its status and pulses the character in the hazard
    /// color. An item is granted through ClassModNetwork, preferring the original slot. The finally
    /// block always starts the cooldown and clears _isRolling, even if granting threw an exception.
    /// </summary>
    private void OnRollComplete(RouletteCardData winningCard)
    {
        // The null check comes before the field is cleared, so every caller after the first
        // returns here and a second payout is impossible.
        if (_pendingCard == null) return; // Already completed/reset
        _pendingCard = null;

        try
        {
            if (_character != null && _character.player != null && winningCard != null)
            {
                if (_character.refs?.items != null)
                {
                    byte targetSlot = _capturedSlot;

                    if (winningCard.isHazard)
                    {
                        // Apply Hazard Punishment
                        float hazardAmount = winningCard.hazardStatus == CharacterAfflictions.STATUSTYPE.Curse ? 0.20f : 0.30f;
                        // hazardAmount is the status amount: 0.20 for Curse and 0.30
                        // for Burning, Freezing or Poison. The bet item is already gone, so a
                        // hazard returns nothing.
                        AfflictionHelper.AddStatus(_character, winningCard.hazardStatus, hazardAmount, false, true, true, true, false);
                        if (_character.refs?.customization != null)
                            _character.refs.customization.PulseStatus(winningCard.hazardColor, 2.0f);

                        PeakClassModPlugin.Log?.LogInfo("[Jester] Roulette landed on HAZARD: " + winningCard.hazardName + "! Bet item lost.");
                    }
                    else if (winningCard.item != null)
                    {
                        // Give the won item (using safe multiplayer network route)
                        // Pass the captured slot only if it is still empty
                        Item wonItem = winningCard.item;
                        ushort wonItemId = winningCard.itemID;
                        // An ID of 0 is treated as unknown and looked up from the item before
                        // granting.
                        if (wonItemId == 0)
                            wonItemId = ItemCache.GetDatabaseID(wonItem);

                        // The captured slot is offered only if it is inside itemSlots and still
                        // empty at completion; otherwise null is passed instead of a slot number.
                        bool slotInRange = _character.player.itemSlots != null && targetSlot < _character.player.itemSlots.Length;
                        ItemSlot targetSlotInstance = slotInRange ? _character.player.GetItemSlot(targetSlot) : null;
                        byte? verifiedSlot = (slotInRange && targetSlotInstance != null && targetSlotInstance.IsEmpty()) ? targetSlot : null;

                        ClassModNetwork.GiveItemNetworkSafe(_character, wonItemId, verifiedSlot);
                        if (_character.refs?.customization != null)
                        {
                            // Items that JesterRouletteUI rates as good get a gold pulse lasting
                            // 1.8; every other item gets a grey pulse of 1.0.
                            bool isGold = JesterRouletteUI.IsGoodItem(wonItem);
                            Color pulseColor = isGold ? new Color(1f, 0.85f, 0.2f, 1f) : new Color(0.5f, 0.5f, 0.5f, 1f);
                            _character.refs.customization.PulseStatus(pulseColor, isGold ? 1.8f : 1.0f);
                        }

                        PeakClassModPlugin.Log?.LogInfo($"[Jester] Transmuted item to: {wonItem.gameObject.name} (ID: {wonItemId}) in slot {targetSlot}");
                    }

                    try
                    {
                        GUIManager.instance?.bar?.ChangeBar();
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch (Exception ex)
        {
            PeakClassModPlugin.Log?.LogError($"[JesterHandler] OnRollComplete error: {ex}");
        }
        finally
        {
            // The cooldown is measured from completion, not from the key press. For example, a
            // roll that finishes at 200 s becomes ready again at 260 s.
            _lastRollTime = Time.time;
            _isRolling = false;
        }
    }

    // =========================================================================
    //  COIN TALES (HEADS OR TAILS!)
    // =========================================================================
    private void TryStartCoinFlip()
    {
        // The coin costs no stamina and needs no held item. It is gated only by the busy check and
        // a 120 s cooldown measured from the last completed flip.
        try
        {
            JesterRouletteUI ui = GetRouletteUI();
            if (ui != null && ui.IsBusy)
                return;

            if (Time.time - _lastCoinTime < ClassBalance.JESTER_COIN_COOLDOWN)
                return;

            _coinStartTime = Time.time;
            // Set before the UI call, so the timeout can clear it if the UI never calls back.
            _isFlippingCoin = true;

            PeakClassModPlugin.Log?.LogInfo("[Jester] Starting Coin Toss!");

            if (ui != null)
            {
                ui.StartCoinFlip(OnCoinFlipComplete);
            }
            else
            {
                // Without the UI, an outcome is rolled and applied immediately, and the flag is
                // cleared in the same call.
                OnCoinFlipComplete(JesterRouletteUI.RollRandomCoinOutcome());
            }
        }
        catch (Exception ex)
        {
            PeakClassModPlugin.Log?.LogError($"[JesterHandler] TryStartCoinFlip error: {ex}");
            _isFlippingCoin = false;
        }
    }

    /// <summary>
    /// Applies one of the four outcomes: a stamina buff on heads, or one of three penalties on
    /// tails. Each outcome pulses the character in its own color. The finally block always starts
    /// the 120 s cooldown and clears the flip flag, even if applying the outcome failed.
    /// </summary>
    private void OnCoinFlipComplete(JesterCoinOutcome outcome)
    {
        try
        {
            if (_character != null && _character.refs != null)
            {
                switch (outcome)
                {
                    // The extra-stamina and refill calls still run when afflictions is null, so
                    // only the infinite-stamina part is lost in that case.
                    case JesterCoinOutcome.Heads_InfiniteStamina:
                        // 1. Heads: Infinite Stamina (7s) + 35% extra stamina + full stamina refill
                        if (_character.refs.afflictions == null)
                        {
                            PeakClassModPlugin.Log?.LogError("[JesterHandler] OnCoinFlipComplete: character.refs.afflictions is null!");
                        }
                        else
                        {
                            _character.refs.afflictions.AddAffliction(new Affliction_InfiniteStamina(ClassBalance.JESTER_COIN_BUFF_DURATION), false);
                        }

                        // Add 35% extra stamina
                        _character.AddExtraStamina(0.35f);
                        // Refill current stamina
                        _character.AddStamina(1.0f);

                        if (_character.refs.customization != null)
                            _character.refs.customization.PulseStatus(new Color(0.1f, 1.0f, 0.4f, 1f), 2.2f);

                        PeakClassModPlugin.Log?.LogInfo("[Jester] Coin landed HEADS: Infinite Stamina buff applied!");
                        break;

                    case JesterCoinOutcome.Tails_Poison:
                        // 2. Tails: 30% Poison
                        AfflictionHelper.AddStatus(_character, CharacterAfflictions.STATUSTYPE.Poison, 0.3f, false, true, true, true, false);
                        if (_character.refs.customization != null)
                            _character.refs.customization.PulseStatus(new Color(0.72f, 0.15f, 0.95f, 1f), 2.2f);
                        PeakClassModPlugin.Log?.LogInfo("[Jester] Coin landed TAILS: Poison (30%) applied!");
                        break;

                    case JesterCoinOutcome.Tails_Exhaustion:
                        // 3. Tails: Exhaustion — Drains all visible and extra stamina
                        if (_character.data != null)
                        {
                            // Both stamina pools are set to zero directly rather than through a
                            // status, and sinceUseStamina is reset at the same time.
                            _character.data.currentStamina = 0f;
                            _character.data.extraStamina = 0f;
                            _character.data.sinceUseStamina = 0f;
                        }
                        if (_character.refs.customization != null)
                            _character.refs.customization.PulseStatus(new Color(1f, 0.65f, 0.1f, 1f), 2.2f);
                        PeakClassModPlugin.Log?.LogInfo("[Jester] Coin landed TAILS: Exhaustion (Stamina Drain) applied!");
                        break;

                    case JesterCoinOutcome.Tails_DrowsySlip:
                        // 4. Tails: Drowsy + Slip
                        AfflictionHelper.AddStatus(_character, CharacterAfflictions.STATUSTYPE.Drowsy, 0.35f, false, true, true, true, false);
                        if (_character.data != null)
                        {
                            // slippy is assigned 4.5, which replaces any current value instead of
                            // adding to it.
                            _character.data.slippy = 4.5f;
                        }
                        if (_character.refs.customization != null)
                            _character.refs.customization.PulseStatus(new Color(0.0f, 0.85f, 1.0f, 1f), 2.2f);
                        PeakClassModPlugin.Log?.LogInfo("[Jester] Coin landed TAILS: Dizzy (Drowsy) & Slippy applied!");
                        break;
                }

                try
                {
                    GUIManager.instance?.bar?.ChangeBar();
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            PeakClassModPlugin.Log?.LogError($"[JesterHandler] OnCoinFlipComplete error: {ex}");
        }
        finally
        {
            // The cooldown starts from when the flip finished. For example, a flip that ends at 50
            // s is ready again at 170 s.
            _lastCoinTime = Time.time;
            _isFlippingCoin = false;
        }
    }

    /// <summary>
    /// Detects if an item contains a dangerous action (teleports, death, etc).
    /// </summary>
    private static bool HasDangerousAction(Item itm)
    {
        // The search includes inactive children, so a warp, skeleton or death action anywhere in
        // an item's hierarchy keeps that item off the wheel.
        return itm.GetComponentInChildren<Action_WarpToBiome>(true) != null ||
               itm.GetComponentInChildren<Action_WarpRandomly>(true) != null ||
               itm.GetComponentInChildren<Action_WarpToRandomPlayer>(true) != null ||
               itm.GetComponentInChildren<Action_BecomeSkeleton>(true) != null ||
               itm.GetComponentInChildren<Action_Die>(true) != null;
    }

    /// <summary>
    /// Builds the wheel's candidates from the item database together with their database keys. An
    /// entry is skipped if it is null, has no UIData or is a Backpack. It is also skipped if its
    /// object name contains clone, debug or dummy in any letter case, or if it carries a dangerous
    /// action. Errors are logged, and whatever was collected before the error is kept.
    /// </summary>
    private List<ValidItemEntry> GetValidItemPool()
    {
        var pool = new List<ValidItemEntry>();
        try
        {
            var database = SingletonAsset<ItemDatabase>.Instance;
            if (database != null && database.itemLookup != null)
            {
                foreach (var kvp in database.itemLookup)
                {
                    Item itm = kvp.Value;
                    if (itm != null && itm.UIData != null && !(itm is Backpack))
                    {
                        string nameLower = itm.gameObject.name.ToLowerInvariant();
                        if (nameLower.Contains("clone") || nameLower.Contains("debug") || nameLower.Contains("dummy"))
                            continue;

                        if (HasDangerousAction(itm))
                            continue;

                        pool.Add(new ValidItemEntry { item = itm, id = kvp.Key });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            PeakClassModPlugin.Log?.LogError($"[JesterHandler] GetValidItemPool error: {ex}");
        }

        // If the database is missing or everything was filtered out, the three named items are
        // tried in order and the first one found is used. If none is found, the pool stays empty
        // and TryStartRoll aborts before charging anything.
        if (pool.Count == 0)
        {
            Item fallback = ItemCache.Get("PandorasBox") ?? ItemCache.Get("BingBong") ?? ItemCache.Get("FirstAidKit");
            if (fallback != null)
                pool.Add(new ValidItemEntry { item = fallback, id = ItemCache.GetDatabaseID(fallback) });
        }
        return pool;
    }

    // =========================================================================
    //  UI CREATION
    // =========================================================================
    private void CreateUI()
    {
        // Returns at once if the prompt already exists, so the repeated calls from UpdateHUD do
        // nothing after the first success.
        try
        {
            if (_uiContainer != null) return;

            // Parent search order: the named HUD canvas path, then the GUIManager object, then any
            // screen-space overlay canvas. If none is found, creation is retried on a later frame.
            GameObject hudCanvas = GameObject.Find("GAME/GUIManager/Canvas_HUD");
            if (hudCanvas == null && GUIManager.instance != null)
                hudCanvas = GUIManager.instance.gameObject;
            if (hudCanvas == null)
            {
                Canvas canvas = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                    .FirstOrDefault(c => c.renderMode == RenderMode.ScreenSpaceOverlay);
                if (canvas != null) hudCanvas = canvas.gameObject;
            }
            if (hudCanvas == null) return;

            // Font discovery
            if (_peakFont == null)
            {
                // Inactive text objects are searched too, and the first font whose name contains
                // either marker is used. Otherwise the interact prompt's font is taken, if there
                // is one.
                var textComps = UnityEngine.Object.FindObjectsByType<TMPro.TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                foreach (var tmp in textComps)
                {
                    if (tmp.font != null && (tmp.font.name.Contains("Daruma") || tmp.font.name.Contains("Peak")))
                    {
                        _peakFont = tmp.font;
                        break;
                    }
                }
                if (_peakFont == null && GUIManager.instance?.interactPromptText?.font != null)
                    _peakFont = GUIManager.instance.interactPromptText.font;
            }

            // Create Prompt HUD
            _uiContainer = new GameObject("JesterPromptUI");
            _uiContainer.transform.SetParent(hudCanvas.transform, false);

            _hudPromptText = _uiContainer.AddComponent<TMPro.TextMeshProUGUI>();
            RectTransform promptRT = _uiContainer.GetComponent<RectTransform>();
            // Anchored and pivoted at the bottom centre, 95 px above the screen edge, in a box 640
            // px wide and 40 px high.
            promptRT.anchorMin = new Vector2(0.5f, 0f);
            promptRT.anchorMax = new Vector2(0.5f, 0f);
            promptRT.pivot = new Vector2(0.5f, 0f);
            promptRT.anchoredPosition = new Vector2(0f, 95f);
            promptRT.sizeDelta = new Vector2(640f, 40f);
            _hudPromptText.fontSize = 20f;
            _hudPromptText.alignment = TMPro.TextAlignmentOptions.Center;
            if (_peakFont != null) _hudPromptText.font = _peakFont;

            // Starts hidden; UpdateHUD turns it on during the first frame that passes the jester
            // check.
            _uiContainer.SetActive(false); 
        }
        catch (Exception ex)
        {
            PeakClassModPlugin.Log?.LogError($"[JesterHandler] UI creation error: {ex}");
        }
    }

    // =========================================================================
    //  PROMPT HUD
    // =========================================================================
    private static string FormatCooldown(float seconds)
    {
        // Times of 60 s or more show minutes and two-digit seconds, so 75.4 gives (1m15s). Shorter
        // times are rounded to whole seconds, so 42.6 gives (43s).
        if (seconds <= 0f) return "[READY]";
        if (seconds >= 60f)
        {
            int m = Mathf.FloorToInt(seconds / 60f);
            int s = Mathf.FloorToInt(seconds % 60f);
            return $"({m}m{s:D2}s)";
        }
        return $"({seconds:F0}s)";
    }

    private void UpdateHUD()
    {
        // Creation is retried every frame until a canvas exists; until then the prompt is skipped
        // without error.
        if (_uiContainer == null) CreateUI();
        if (_uiContainer == null) return;

        if (!_uiContainer.activeSelf) _uiContainer.SetActive(true);
        if (_hudPromptText == null) return;

        // The handler flag and the UI's own state both count, so the rolling or flipping text
        // stays up while either one is active.
        bool isSpinning = _isRolling || (_rouletteUI != null && _rouletteUI.IsRolling);
        bool isFlipping = _isFlippingCoin || (_rouletteUI != null && _rouletteUI.IsCoinFlipping);

        if (isSpinning)
        {
            _hudPromptText.text = "<color=#FFD700>★ <b>WHEEL ROLLING...</b> ★</color>";
            return;
        }

        if (isFlipping)
        {
            _hudPromptText.text = "<color=#FFD700>🪙 <b>COIN FLIPPING...</b> 🪙</color>";
            return;
        }

        // Remaining time is the cooldown minus the time since the last completion. For example, a
        // roll completed at 100 s shows 30 s left at 130 s, and a value of 0 or less means ready.
        float remainingRoll = ClassBalance.JESTER_COOLDOWN - (Time.time - _lastRollTime);
        float remainingCoin = ClassBalance.JESTER_COIN_COOLDOWN - (Time.time - _lastCoinTime);

        string slotPart;
        // With no held item, the hold hint is shown even while the roll is cooling down, because a
        // roll would be refused anyway.
        if (_character.data?.currentItem == null)
        {
            slotPart = "<color=#888888>[T] SLOTS: (HOLD ITEM)</color>";
        }
        else if (remainingRoll > 0f)
        {
            slotPart = "<color=#FFCC00>[T]</color> SLOTS: <color=#FFCC00>" + FormatCooldown(remainingRoll) + "</color>";
        }
        else
        {
            slotPart = "<color=#00FF66><b>[T]</b></color> SLOTS: <color=#00FF66>[READY]</color>";
        }

        string coinPart;
        if (remainingCoin > 0f)
        {
            coinPart = "<color=#FFCC00>[Y]</color> COIN: <color=#FFCC00>" + FormatCooldown(remainingCoin) + "</color>";
        }
        else
        {
            coinPart = "<color=#00FFFF><b>[Y]</b></color> COIN: <color=#00FFFF>[READY]</color>";
        }

        _hudPromptText.text = slotPart + "   |   " + coinPart;
    }

    /// <summary>
    /// The prompt is parented to the HUD canvas, not to this object, so it has to be destroyed here
    /// or it would outlive the handler.
    /// </summary>
    private void OnDestroy()
    {
        if (_uiContainer != null)
            UnityEngine.Object.Destroy(_uiContainer);
    }

    /// <summary>
    /// Pairs an item with its database key, so the winning card can carry the ID used to spawn the
    /// item.
    /// </summary>
    public struct ValidItemEntry
    {
        public Item item;
        public ushort id;
    }
}
