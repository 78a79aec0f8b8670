/*
 * Gives the local cook player a way to pick a placed portable stove back into the inventory. Every
 * frame, Update looks for a stove with FindTargetStove and keeps it in _hoveredStove. UpdateUI
 * shows or hides a prompt near the centre of the screen based on that target, and a G or F press
 * calls PickupStove. PickupStove gives a stove item through ClassModNetwork and removes the world
 * object over Photon. The prompt objects are built lazily by CreateUI and destroyed with the
 * component, while the font it finds is cached in a static shared by every instance.
 */
using System.Linq;
using HarmonyLib;
using BepInEx.Bootstrap;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using Zorro.Core;
using TMPro;
using PeakClassMod.Utils;

namespace PeakClassMod.Handlers
{
    /// <summary>
    /// Is attached per character, but only the local cook reads keys or shows the prompt; on any
    /// other character Update returns before touching the UI.
    /// </summary>
    public class CookHandler : MonoBehaviour
    {
        private Character _character;
        /// <summary>
        /// The stove chosen on this frame, or null when none qualifies; it is also cleared after a
        /// pickup and whenever the class is not cook, so a stale target can never be picked up.
        /// </summary>
        private Campfire _hoveredStove;
        
        // UI Elements for the hover prompt
        private GameObject _uiContainer;
        private TextMeshProUGUI _cookPromptText;
        /// <summary>
        /// Static, so once any handler finds a font the search in CreateUI is skipped by every
        /// other instance.
        /// </summary>
        private static TMP_FontAsset _peakFont;

        /// <summary>
        /// Used twice: as the overlap sphere radius around the character centre, and again as the
        /// maximum distance from the camera to the target point, so a stove within 4 m of the body
        /// but farther from the camera is rejected.
        /// </summary>
        private const float DETECT_RADIUS = 4.0f;
        /// <summary>
        /// Degrees between the camera's forward axis and the direction to the stove; stoves outside
        /// this cone are skipped.
        /// </summary>
        private const float MAX_VIEW_ANGLE = 50.0f;

        private void Awake()
        {
            // Fetched in Awake so it is ready before the first Update runs.
            _character = GetComponent<Character>();
        }

        private void Start()
        {
            // May return without building anything if no canvas exists yet; UpdateUI then retries
            // for as long as _uiContainer is still null.
            CreateUI();
        }

        private void Update()
        {
            // Remote copies of characters never show the prompt or react to keys.
            if (_character == null || !_character.IsLocal) return;

            // Check if Cook is active
            bool isCook = ClassManager.IsCookActive() || ClassCheckUtil.IsCook(_character);
            // When the class is no longer cook, the prompt is hidden and the target dropped before
            // returning.
            if (!isCook)
            {
                if (_uiContainer != null && _uiContainer.activeSelf)
                {
                    _uiContainer.SetActive(false);
                }
                _hoveredStove = null;
                return;
            }

            // Calculate detection & aiming (Physics.OverlapSphere in 4m radius)
            _hoveredStove = FindTargetStove();

            // Update UI prompt
            UpdateUI();

            // Pressing G or F picks up stove back to inventory
            if (_hoveredStove != null)
            {
                // GetKeyDown fires only on the press edge, so holding a key picks up at most once;
                // both keys run the same action, while the prompt text names only G.
                if (Input.GetKeyDown(KeyCode.G) || Input.GetKeyDown(KeyCode.F))
                {
                    PickupStove(_hoveredStove);
                }
            }
        }

        /// <summary>
        /// Checks if a Campfire instance belongs to a Portable Stove Top (placed in the world).
        /// </summary>
        public static bool IsPlacedStove(Campfire campfire)
        {
            // Null input is never a stove.
            if (campfire == null) return false;
            
            // Lower-cased with the invariant culture so the substring checks below ignore case;
            // for example "PortableStoveTop(Clone)" becomes "portablestovetop(clone)" and matches
            // the first test.
            string goName = campfire.gameObject.name.ToLowerInvariant();
            
            // 1. Highly reliable check: GameObject name contains stove indicators
            if (goName.Contains("portablestovetop") || 
                goName.Contains("portablestove") || 
                goName.Contains("stove") ||
                goName.Contains("réchaud") ||
                goName.Contains("rechaud"))
            {
                return true;
            }

            // 2. Fallback check: placed instances whose name carries no stove word. The "(Clone)"
            //    suffix alone proves nothing, since every campfire spawned at runtime carries it.
            if (goName.Contains("placed") || 
                goName.Contains("instance"))
            {
                return true;
            }

            // Reached only when no name test matched; FindTargetStove then skips this campfire.
            return false;
        }

        /// <summary>
        /// Returns the candidate with the lowest score, where distance from the camera is weighted
        /// up by the view angle. Returns null when there is no main camera or when no stove passes
        /// the distance, angle and line-of-sight tests.
        /// </summary>
        private Campfire FindTargetStove()
        {
            Camera cam = Camera.main;
            if (cam == null) return null;

            Campfire bestStove = null;
            float bestScore = float.MaxValue;

            // One stove can have several colliders in the sphere; they all resolve to the same
            // Campfire with the same score, and the strict comparison below keeps the first, so
            // repeats do not change the result.
            Collider[] hits = Physics.OverlapSphere(_character.Center, DETECT_RADIUS);
            foreach (Collider hit in hits)
            {
                // Searching parents lets a hit on a child collider resolve to the stove's
                // Campfire.
                var cf = hit.GetComponentInParent<Campfire>();
                if (cf == null || !IsPlacedStove(cf)) continue;

                // The aim point sits a quarter metre above the stove's origin, and both the angle
                // and the sight line use it.
                Vector3 targetPos = cf.transform.position + Vector3.up * 0.25f;
                Vector3 dirToTarget = targetPos - cam.transform.position;
                float distToTarget = dirToTarget.magnitude;

                if (distToTarget > DETECT_RADIUS) continue;

                // Check forwards facing angle
                float angle = Vector3.Angle(cam.transform.forward, dirToTarget);
                if (angle <= MAX_VIEW_ANGLE)
                {
                    // Ensure raycast path is clear (not blocked by walls or terrain)
                    if (!Physics.Linecast(cam.transform.position, targetPos, LayerMask.GetMask(new string[] { "Terrain", "Map" })))
                    {
                        // Example: a stove 2 m away at 10° scores 2 × (1 + 0.5) = 3, while one 2.5
                        // m away dead ahead scores 2.5 and wins; at the 50° limit the factor
                        // reaches 3.5.
                        float score = distToTarget * (1.0f + angle * 0.05f);
                        if (score < bestScore)
                        {
                            bestScore = score;
                            bestStove = cf;
                        }
                    }
                }
            }
            return bestStove;
        }

        public static Item GetStoveItem()
        {
            // Three cache keys are tried in order, and the first non-null result wins.
            var it = ItemCache.Get("portablestovetopitem") ?? ItemCache.Get("PortableStove") ?? ItemCache.Get("portablestovetop");
            if (it == null)
            {
                // Only when every cache key misses, the database is scanned for the first item
                // whose name contains "stove" or "rechaud" in any case; with no match the result
                // is null.
                var db = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
                if (db != null && db.itemLookup != null)
                {
                    foreach (var kvp in db.itemLookup)
                    {
                        if (kvp.Value != null && (kvp.Value.name.IndexOf("stove", System.StringComparison.OrdinalIgnoreCase) >= 0 || 
                                                   kvp.Value.name.IndexOf("rechaud", System.StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            return kvp.Value;
                        }
                    }
                }
            }
            return it;
        }

        /// <summary>
        /// Resolves a stove ID through progressively broader searches: GetStoveItem, four exact
        /// ItemDatabase names, a name scan of the database lookup, and finally every loaded Item
        /// asset. Returns 0 when all of them fail, and PickupStove treats 0 as unresolved.
        /// </summary>
        public static ushort GetStoveItemID()
        {
            Item it = GetStoveItem();
            // An ID of 0 counts as not found and falls through to the next search.
            if (it != null && it.itemID > 0) return it.itemID;

            if (ItemDatabase.TryGetItem("portablestovetopitem", out it)) return it.itemID;
            if (ItemDatabase.TryGetItem("PortableStoveTopItem", out it)) return it.itemID;
            if (ItemDatabase.TryGetItem("PortableStove", out it)) return it.itemID;
            if (ItemDatabase.TryGetItem("portablestovetop", out it)) return it.itemID;

            var db = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
            if (db != null && db.itemLookup != null)
            {
                foreach (var kvp in db.itemLookup)
                {
                    if (kvp.Value != null)
                    {
                        string itemName = kvp.Value.name.ToLowerInvariant();
                        // A bare "stove" match counts only when the name does not contain "craft".
                        if (itemName.Contains("portablestovetop") || 
                            itemName.Contains("portablestove") || 
                            itemName.Contains("stovetop") ||
                            (itemName.Contains("stove") && !itemName.Contains("craft")))
                        {
                            // Returns the lookup key rather than the item's own itemID field.
                            return kvp.Key;
                        }
                    }
                }
            }

            // Covers every loaded Item asset, including ones not placed in a scene; this pass
            // accepts only the three more specific name parts, not a bare "stove".
            Item[] allItems = Resources.FindObjectsOfTypeAll<Item>();
            foreach (var item in allItems)
            {
                if (item != null)
                {
                    string itemName = item.name.ToLowerInvariant();
                    if (itemName.Contains("portablestovetop") || 
                        itemName.Contains("portablestove") || 
                        itemName.Contains("stovetop"))
                    {
                        return item.itemID;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Refuses with only a warning when no slot is empty. Otherwise it grants the item first,
        /// then removes the stove, then hides the prompt and clears the target so the next Update
        /// searches afresh.
        /// </summary>
        private void PickupStove(Campfire stove)
        {
            if (stove == null) return;

            // Check if inventory is full to resolve conflict -> refuse pickup
            Player player = _character?.player;
            if (player != null && player.itemSlots != null)
            {
                // Full means no non-null slot reports IsEmpty; when the player or the slot array
                // is null the check is skipped and the pickup goes ahead.
                bool isFull = !player.itemSlots.Any(slot => slot != null && slot.IsEmpty());
                if (isFull)
                {
                    PeakClassModPlugin.Log?.LogWarning("[Cook] Inventory is full! Cannot pickup stove.");
                    return;
                }
            }

            Vector3 stovePos = stove.transform.position;
            PeakClassModPlugin.Log?.LogInfo($"[Cook] Picking up placed stove at {stovePos}");

            // Give back the item to the player's inventory
            ushort stoveItemID = GetStoveItemID();
            PeakClassModPlugin.Log?.LogInfo($"[Cook] Resolved stove item ID: {stoveItemID}");
            // With an ID of 0 no item is given, but the stove is still removed below.
            if (stoveItemID > 0)
            {
                ClassModNetwork.GiveItemNetworkSafe(_character, stoveItemID, null);
                // Exceptions from the UI refresh are swallowed so they cannot stop the removal
                // steps that follow.
                try { GUIManager.instance?.UpdateItems(); } catch { }
            }
            else
            {
                PeakClassModPlugin.Log?.LogWarning("[Cook] Could not resolve stove item ID to give back!");
            }

            // Destroy the stove placed in the world
            PhotonView view = stove.GetComponent<PhotonView>();
            if (view != null)
            {
                // Hidden locally at once, so it cannot be targeted again while a remote destroy is
                // still pending.
                stove.gameObject.SetActive(false);
                // Only the owner calls PhotonNetwork.Destroy directly; other clients send a
                // request by view ID, and only the master client destroys the stove itself when no
                // ClassModNetwork component is present.
                if (view.IsMine)
                {
                    PhotonNetwork.Destroy(stove.gameObject);
                }
                else
                {
                    var net = _character.GetComponent<ClassModNetwork>();
                    if (net != null)
                    {
                        net.RequestDestroyObject(view.ViewID);
                    }
                    else if (PhotonNetwork.IsMasterClient)
                    {
                        PhotonNetwork.Destroy(stove.gameObject);
                    }
                }
            }
            else
            {
                // Without a PhotonView, broadcast the destroy RPC by position.
                var net = _character.GetComponent<ClassModNetwork>();
                if (net != null)
                {
                    // Without a view the stove is identified by the world position captured before
                    // it was changed.
                    net.BroadcastDestroyPlacedStove(stovePos);
                }
                else
                {
                    // A purely local destroy is used when the character has no ClassModNetwork
                    // component.
                    UnityEngine.Object.Destroy(stove.gameObject);
                }
            }

            _hoveredStove = null;
            if (_uiContainer != null) _uiContainer.SetActive(false);
        }

        /// <summary>
        /// Looks for a parent in this order: the named HUD path, the GUIManager object, then the
        /// first screen-space overlay canvas. When none exists it returns quietly and leaves
        /// _uiContainer null, so UpdateUI retries; any exception is logged as a warning.
        /// </summary>
        private void CreateUI()
        {
            try
            {
                // Makes repeated calls harmless once the container exists.
                if (_uiContainer != null) return;

                GameObject canvasObj = GameObject.Find("GAME/GUIManager/Canvas_HUD");
                if (canvasObj == null && GUIManager.instance != null)
                {
                    canvasObj = GUIManager.instance.gameObject;
                }

                if (canvasObj == null)
                {
                    var canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
                    var targetCanvas = canvases.FirstOrDefault(c => c.renderMode == RenderMode.ScreenSpaceOverlay);
                    if (targetCanvas != null)
                    {
                        canvasObj = targetCanvas.gameObject;
                    }
                }

                if (canvasObj == null) return;

                if (_peakFont == null)
                {
                    // Includes inactive texts; the first font whose name contains any listed part
                    // is cached, and the interact prompt's font is the fallback.
                    var tmpTexts = UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                    foreach (var t in tmpTexts)
                    {
                        if (t.font != null && (t.font.name.Contains("Daruma") || t.font.name.Contains("Peak") || t.font.name.Contains("Font")))
                        {
                            _peakFont = t.font;
                            break;
                        }
                    }
                    if (_peakFont == null && GUIManager.instance?.interactPromptText?.font != null)
                    {
                        _peakFont = GUIManager.instance.interactPromptText.font;
                    }
                }

                _uiContainer = new GameObject("CookStovePromptUI");
                _uiContainer.transform.SetParent(canvasObj.transform, false);
                // Adding a TextMeshProUGUI also adds the RectTransform that the next line reads.
                _cookPromptText = _uiContainer.AddComponent<TextMeshProUGUI>();

                RectTransform rect = _uiContainer.GetComponent<RectTransform>();
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = new Vector2(0, -110); // Below aiming crosshair center
                rect.sizeDelta = new Vector2(500, 50);

                _cookPromptText.fontSize = 24;
                _cookPromptText.alignment = TextAlignmentOptions.Center;
                if (_peakFont != null) _cookPromptText.font = _peakFont;
                
                // Starts hidden; UpdateUI shows it only while a stove is targeted.
                _uiContainer.SetActive(false);
            }
            catch (System.Exception ex)
            {
                PeakClassModPlugin.Log?.LogWarning($"[CookHandler] UI creation error: {ex.Message}");
            }
        }

        /// <summary>
        /// Shows the container only while _hoveredStove is set and rewrites the text on every call.
        /// The full-inventory test matches the one in PickupStove, so the prompt tells in advance
        /// whether a press will be refused.
        /// </summary>
        private void UpdateUI()
        {
            if (_uiContainer == null) CreateUI();

            if (_hoveredStove != null)
            {
                if (_uiContainer != null && !_uiContainer.activeSelf) _uiContainer.SetActive(true);

                if (_cookPromptText != null)
                {
                    // Applies the cached font if the text was created before any font had been
                    // found.
                    if (_cookPromptText.font == null && _peakFont != null)
                    {
                        _cookPromptText.font = _peakFont;
                    }

                    Player player = _character?.player;
                    bool invFull = player != null && 
                                   player.itemSlots != null && 
                                   !player.itemSlots.Any(slot => slot != null && slot.IsEmpty());

                    if (invFull)
                    {
                        _cookPromptText.text = "<color=#FF4444><b>[INVENTORY FULL]</b></color>";
                    }
                    else
                    {
                        _cookPromptText.text = "<color=#FFCC00><b>[G]</b></color> <color=#FFFFFF>PICK UP STOVE</color>";
                    }
                }
            }
            else
            {
                if (_uiContainer != null && _uiContainer.activeSelf) _uiContainer.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            // The container is parented to a shared canvas rather than to this object, so it has
            // to be destroyed explicitly.
            if (_uiContainer != null)
            {
                UnityEngine.Object.Destroy(_uiContainer);
            }
        }
    }
}
