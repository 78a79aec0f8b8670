/*
 * Builds an information sign in the lobby the first time the airport check-in kiosk starts, then
 * keeps the hat icons on it filled in. Postfix writes an embedded PNG out to a file and loads it
 * back through ImageLoader's coroutine. Only inside that callback does it place and size the sign
 * and lay the grid of class cells over the image. A second coroutine fills each cell's hat icon
 * once the game's hat list exists. HatUtils works out which hat a character wears, trying saved
 * customization data first, then rendered hat objects, then the last name remembered for the local
 * player.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using Zorro.Core;
using System.Linq;
using Photon.Realtime;
using UnityEngine.Networking;
using Animator = UnityEngine.Animator;
using Debug = UnityEngine.Debug;
using Input = UnityEngine.Input;


namespace PeakClassMod.Utils
{
    /// <summary>
    /// Harmony runs Postfix after AirportCheckInKiosk.Start, so the sign is built when the kiosk
    /// appears rather than when the plugin loads.
    /// </summary>
    [HarmonyPatch(typeof(AirportCheckInKiosk), "Start")]
    public class HatSignUtils
    { // ATTENTION AU CHEMIN DU2ID

        /// <summary>
        /// Root object of the sign, assigned before the image has loaded, so a second kiosk Start
        /// returns early even while loading is still pending. The test uses Unity's overloaded null
        /// check, so a destroyed sign counts as missing and the next kiosk Start builds a new one.
        /// </summary>
        public static GameObject hatSign;

        static void Postfix()
        {
            if (hatSign != null)
                return;

            hatSign = new GameObject("HatSignPanel");

            Canvas canvas = hatSign.AddComponent<Canvas>();
            // World space places the canvas in the scene at the position set below instead of
            // drawing it over the screen.
            canvas.renderMode = RenderMode.WorldSpace;
            hatSign.AddComponent<CanvasScaler>();
            hatSign.AddComponent<GraphicRaycaster>();

            // Size of the embedded image; the only use is the aspect ratio applied to the image
            // size further down.
            int width = 2048;
            int height = 1349;

            // Panel
            GameObject panelObj = new GameObject("Panel");
            panelObj.transform.SetParent(hatSign.transform, false);
            Image panelImg = panelObj.AddComponent<Image>();
            // Fully transparent, so the panel only serves as a layout parent for the image.
            panelImg.color = new Color(0f, 0f, 0f, 0f);

            GameObject imageObj = new GameObject("CustomImage");
            imageObj.transform.SetParent(panelObj.transform, false);
            Image img = imageObj.AddComponent<Image>();

            // ===============================
            // 1. LECTURE IMAGE DEPUIS DLL
            // ===============================
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = "Mod_Peak_2026.assets.image.HatSign.png";
          
            // Extraire en fichier temporaire
            string tempFolder = Path.Combine(BepInEx.Paths.PluginPath, "PeakClassModAssets");
            // CreateDirectory does nothing when the folder already exists, so this is safe to
            // repeat on every build.
            Directory.CreateDirectory(tempFolder);
            string imagePath = Path.Combine(tempFolder, "temp_HatSign.png");


            // GetManifestResourceStream returns null when no resource has this name. The return
            // then leaves hatSign assigned to an empty root.
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Debug.LogError("Image introuvable dans le DLL !");
                    return;
                }
                // FileMode.Create overwrites the file from any earlier run, so the extracted copy
                // always matches the embedded resource.
                using (FileStream fileStream = new FileStream(imagePath, FileMode.Create, FileAccess.Write))
                {
                    stream.CopyTo(fileStream);
                }
            }
            // ===============================
            // 2. CHARGEMENT PNG
            // ===============================
            if (ImageLoader.Instance == null)
            {
                GameObject loaderObj = new GameObject("ImageLoader");
                // AddComponent calls Awake immediately, which assigns ImageLoader.Instance, so the
                // Load call just below finds the new loader.
                loaderObj.AddComponent<ImageLoader>();
            }
            // The callback runs frames later, once the coroutine finishes. Until then the sign
            // sits at the world origin with its default scale, because placement is done inside
            // the callback.
            ImageLoader.Instance.Load(imagePath, tex =>
            {
                // A failed load stops here, so no class overlay is built.
                if (tex == null)
                {
                    Debug.LogError("Texture NULL");
                    return;
                }
                // The sprite covers the whole texture with a centred pivot.
                Sprite sprite = Sprite.Create(
                    tex,
                    new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f)
                );

                // ===============================
                // APPLICATION IMAGE
                // ===============================
                img.sprite = sprite;
                img.color = Color.white;

                // ===============================
                // POSITION CONTENEUR PRINCIPAL
                // ===============================
                hatSign.transform.position = new Vector3(-6.4f, 5.15f, 122.5f);
                hatSign.transform.rotation = Quaternion.Euler(0, 0, 0);


                // ===============================
                // TAILLE CONTENEUR
                // ===============================
                hatSign.transform.localScale = new Vector3(0.038f, 0.035f, 0.035f);
                // ===============================
                // TAILLE DU PANEL (POURCENTAGE DE LIMAGE)
                // ===============================
                RectTransform panelRT = panelObj.GetComponent<RectTransform>();
                // Canvas units, shrunk into world size by the local scale set just above.
                panelRT.sizeDelta = new Vector2(400, 300);

                // ===============================
                // TAILLE DE LIMAGE (EN POURCENTAGE DU PANEL)
                // ===============================
                RectTransform imgRT = imageObj.GetComponent<RectTransform>();
                // Worked example: 380 × 1.1 = 418 wide, and 418 × 1349 / 2048 ≈ 275.3 high. This
                // keeps the image's own aspect ratio whatever scaleFactor is.
                float scaleFactor = 1.1f;

                float finalWidth = 380f * scaleFactor;
                float finalHeight = finalWidth * ((float)height / width);

                imgRT.sizeDelta = new Vector2(finalWidth, finalHeight);

                // Parenting to the image makes the overlay's anchors fractions of the image rect,
                // so the grid follows any change to finalWidth.
                BuildDynamicClassesOverlay(imageObj.transform);
            });
        }

        /// <summary>
        /// Lays a patterned backing over the image and adds one cell per class from
        /// ClassInfoCatalog. Each cell has a hidden hat icon and a text block. It collects the icon
        /// and class pairs so a coroutine can fill in textures later. Any exception is logged as a
        /// warning and leaves whatever was built so far.
        /// </summary>
        private static void BuildDynamicClassesOverlay(Transform parent)
        {
            try
            {
                GameObject overlayRoot = new GameObject("DynamicClassesOverlay");
                overlayRoot.transform.SetParent(parent, false);

                RawImage paperBg = overlayRoot.AddComponent<RawImage>();
                paperBg.texture = PeakUiStyle.GetBingBongPolkaTexture();
                // Because the polka texture uses Repeat wrapping, a 32 × 18 UV rect tiles it 32
                // times across and 18 times down.
                paperBg.uvRect = new Rect(0f, 0f, 32f, 18f);
                RectTransform paperRoot = overlayRoot.GetComponent<RectTransform>();
                // Insets the overlay from each edge of the image, leaving a margin of the image
                // visible around the grid.
                paperRoot.anchorMin = new Vector2(0.024f, 0.068f);
                paperRoot.anchorMax = new Vector2(0.976f, 0.882f);
                paperRoot.offsetMin = Vector2.zero;
                paperRoot.offsetMax = Vector2.zero;

                IReadOnlyList<ClassInfo> all = ClassInfoCatalog.GetAll();
                List<(ClassInfo info, RawImage hatRaw)> bindings = new List<(ClassInfo, RawImage)>();

                // At most 5 × 3 = 15 classes are shown. The loop stops at the first index whose
                // row reaches 3.
                int cellsPerRow = 5;
                int rows = 3;

                for (int i = 0; i < all.Count; i++)
                {
                    ClassInfo info = all[i];
                    // Each row becomes a vertical strip and each column a slot inside it, top to
                    // bottom. Worked example: i = 7 gives row 1 and col 2, so x runs from 0.345 to
                    // 0.655 and y from 0.412 to 0.588. The 0.012 trims leave a gap between
                    // neighbours.
                    int row = i / cellsPerRow;
                    int col = i % cellsPerRow;
                    if (row >= rows) break;

                    float xMin = (row / (float)rows) + 0.012f;
                    float xMax = ((row + 1) / (float)rows) - 0.012f;
                    float yMax = 1.0f - (col / (float)cellsPerRow) - 0.012f;
                    float yMin = 1.0f - ((col + 1) / (float)cellsPerRow) + 0.012f;

                    GameObject cell = new GameObject("ClassCell_" + info.Id);
                    cell.transform.SetParent(overlayRoot.transform, false);
                    Image bg = cell.AddComponent<Image>();
                    bg.color = new Color(0.055f, 0.135f, 0.28f, 0.78f);
                    Outline cellOutline = cell.AddComponent<Outline>();
                    cellOutline.effectColor = new Color(1f, 1f, 1f, 0.72f);
                    cellOutline.effectDistance = new Vector2(0.8f, -0.8f);

                    RectTransform cellRT = cell.GetComponent<RectTransform>();
                    cellRT.anchorMin = new Vector2(xMin, yMin);
                    cellRT.anchorMax = new Vector2(xMax, yMax);
                    cellRT.offsetMin = Vector2.zero;
                    cellRT.offsetMax = Vector2.zero;

                    GameObject hatHolder = new GameObject("HatIcon");
                    hatHolder.transform.SetParent(cell.transform, false);
                    RawImage hatRaw = hatHolder.AddComponent<RawImage>();
                    // Alpha 0 hides the empty icon. PopulateSignIconsWhenReady sets it to white
                    // only when it finds a texture.
                    hatRaw.color = new Color(1f, 1f, 1f, 0f);
                    RectTransform hatRT = hatHolder.GetComponent<RectTransform>();
                    hatRT.anchorMin = new Vector2(0f, 0.5f);
                    hatRT.anchorMax = new Vector2(0f, 0.5f);
                    hatRT.pivot = new Vector2(0f, 0.5f);
                    hatRT.anchoredPosition = new Vector2(4f, 0f);
                    // The icon takes 4 units of margin plus 28 units of width. The text's left
                    // offset of 36 below clears it with 4 units to spare.
                    hatRT.sizeDelta = new Vector2(28f, 28f);
                    bindings.Add((info, hatRaw));

                    GameObject summaryObj = new GameObject("ClassSummary");
                    summaryObj.transform.SetParent(cell.transform, false);
                    TextMeshProUGUI content = summaryObj.AddComponent<TextMeshProUGUI>();
                    RectTransform summaryRT = summaryObj.GetComponent<RectTransform>();
                    summaryRT.anchorMin = new Vector2(0f, 0f);
                    summaryRT.anchorMax = new Vector2(1f, 1f);
                    summaryRT.offsetMin = new Vector2(36f, 2f);
                    summaryRT.offsetMax = new Vector2(-4f, -2f);
                    PeakUiStyle.ApplyCrispDaruma(content, 6.8f, TextAlignmentOptions.Left);
                    content.color = Color.white;
                    // Negative spacing packs the name and bullets tighter, so more lines fit in
                    // the small cell.
                    content.lineSpacing = -4f;
                    // The name comes first, then each entry of ShortBullets on its own line
                    // starting with "- ". Only the first bullet gets its dash from the literal;
                    // Join supplies the rest.
                    content.text =
                        "<color=#FFE066>" + info.DisplayName + "</color>\n" +
                        "<color=#FFFFFF>- " + string.Join("\n- ", info.ShortBullets) + "</color>";
                }

                // The class is static and cannot start a coroutine, so it borrows the persistent
                // loader. Without a loader, the icons stay hidden.
                if (ImageLoader.Instance != null)
                    ImageLoader.Instance.StartCoroutine(PopulateSignIconsWhenReady(bindings));
            }
            catch (Exception ex)
            {
                PeakClassModPlugin.Log?.LogWarning("[HatSignUtils] BuildDynamicClassesOverlay error: " + ex.Message);
            }
        }

        /// <summary>
        /// Polls every 0.25 s for Customization.Instance and its hats array, giving up after 20
        /// tries (5 s). It then assigns textures either way, so a late hat list leaves those icons
        /// hidden.
        /// </summary>
        private static IEnumerator PopulateSignIconsWhenReady(List<(ClassInfo info, RawImage hatRaw)> bindings)
        {
            float elapsed = 0f;
            while (elapsed < 5f)
            {
                if (Customization.Instance != null && Customization.Instance.hats != null) break;
                elapsed += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }

            foreach ((ClassInfo info, RawImage hatRaw) in bindings)
            {
                // A RawImage destroyed since the overlay was built compares equal to null under
                // Unity's check and is skipped.
                if (hatRaw == null) continue;
                Texture tex = ClassInfoCatalog.GetHatTexture(info);
                if (tex != null)
                {
                    hatRaw.texture = tex;
                    hatRaw.color = Color.white;
                }
            }
        }
    }

    // ============================================================
    // UTILITAIRES
    // ============================================================
    public static class HatUtils
    {
        /// <summary>
        /// Last hat seen on the local character. It starts at "None" and is read when no hat can be
        /// resolved.
        /// </summary>
        private static string _lastLocalHatName = "None";

        public static void SetLastLocalHatName(string hatName)
        {
            // Empty names and "Unknown" are ignored, so one failed lookup cannot erase a known
            // hat.
            if (!string.IsNullOrEmpty(hatName) && hatName != "Unknown")
                _lastLocalHatName = hatName;
        }

        public static string GetLastLocalHatName()
        {
            return _lastLocalHatName;
        }

        /// <summary>
        /// Resolves a character's hat in stages, returning at the first that succeeds. The order
        /// is: the saved hat index, a check whether the outfit hides the hat, active hat renderers
        /// on this character, child objects whose names match hat keywords, then the remembered
        /// local name. Each stage swallows its own exceptions. Any success on the local character
        /// also updates the remembered name. When everything fails, hatName is "None" and the
        /// result is false.
        /// </summary>
        public static bool TryGetHatName(Character ch, out string hatName)
        {
            hatName = null;
            if (ch == null) return false;

            try
            {
                // 1. Try persistent data from unified Persistent Player Data Service (preferred)
                PersistentPlayerDataService dataService = GameHandler.GetService<PersistentPlayerDataService>();
                PersistentPlayerData playerData = null;
                
                // Try getting data by fetching from the player's own refs or view owner
                if (ch.refs?.customization?.overridePhotonPlayer != null)
                    playerData = dataService?.GetPlayerData(ch.refs.customization.overridePhotonPlayer);
                if (playerData == null && ch.photonView?.Owner != null)
                    playerData = dataService?.GetPlayerData(ch.photonView.Owner);
                if (playerData == null && ch.IsLocal && PhotonNetwork.LocalPlayer != null)
                    playerData = dataService?.GetPlayerData(PhotonNetwork.LocalPlayer);

                if (playerData != null && Customization.Instance != null)
                {
                    CustomizationOption[] hats = Customization.Instance.hats;
                    int hatIndex = playerData.customizationData.currentHat;

                    // A blank option or a negative index counts as a resolved "None". An index
                    // past the end of the array falls through to the later stages instead.
                    if (hats != null && hatIndex >= 0 && hatIndex < hats.Length && hats[hatIndex] != null)
                    {
                        if (hats[hatIndex].isBlank)
                        {
                            hatName = "None";
                            if (ch.IsLocal) SetLastLocalHatName(hatName);
                            return true;
                        }
                        hatName = hats[hatIndex].name;
                        if (ch.IsLocal) SetLastLocalHatName(hatName);
                        return true;
                    }
                    else if (hatIndex < 0)
                    {
                        hatName = "None";
                        if (ch.IsLocal) SetLastLocalHatName(hatName);
                        return true;
                    }
                }
            }
            catch { }

            // 2. Fallback: Check if any outfit overrides the hat
            try
            {
                // When the current outfit overrides the hat, the scans of rendered objects below
                // are skipped, since any hat object found would not be the one shown.
                bool fitOverridesHat = false;
                try
                {
                    PersistentPlayerDataService dataService = GameHandler.GetService<PersistentPlayerDataService>();
                    PersistentPlayerData playerData = null;
                
                    if (ch.refs?.customization?.overridePhotonPlayer != null)
                        playerData = dataService?.GetPlayerData(ch.refs.customization.overridePhotonPlayer);
                    if (playerData == null && ch.photonView?.Owner != null)
                        playerData = dataService?.GetPlayerData(ch.photonView.Owner);
                    if (playerData == null && ch.IsLocal && PhotonNetwork.LocalPlayer != null)
                        playerData = dataService?.GetPlayerData(PhotonNetwork.LocalPlayer);

                    if (playerData != null && Customization.Instance != null)
                    {
                        int fitIndex = playerData.customizationData.currentOutfit;
                        CustomizationOption[] fits = Customization.Instance.fits;
                        if (fits != null && fitIndex >= 0 && fitIndex < fits.Length)
                        {
                            if (fits[fitIndex] != null && fits[fitIndex].overrideHat)
                            {
                                fitOverridesHat = true;
                            }
                        }
                    }
                }
                catch { }

                // 3. Check physical rendering only if hat is not overridden by current outfit and game didn't return valid data.
                // Global scanning is highly dangerous and can return hats from other players.
                if (!fitOverridesHat)
                {
                    // Check active hats specifically within this character
                    if (ch.refs?.customization?.refs?.playerHats != null)
                    {
                        foreach (var hatRenderer in ch.refs.customization.refs.playerHats)
                        {
                            // Takes the first renderer whose object is active, so with several
                            // active the order of playerHats decides the name.
                            if (hatRenderer != null && (hatRenderer.gameObject.activeSelf || hatRenderer.gameObject.activeInHierarchy))
                            {
                                hatName = hatRenderer.gameObject.name;
                                if (ch.IsLocal) SetLastLocalHatName(hatName);
                                return true;
                            }
                        }
                    }

                    // Look deeply inside this character's objects for known Hat prefabs or names
                    foreach (Transform t in ch.GetComponentsInChildren<Transform>(true))
                    {
                        if (t == null) continue;
                        if (t.gameObject.activeSelf || t.gameObject.activeInHierarchy)
                        {
                            string n = t.name;
                            if (n.StartsWith("Hat_", StringComparison.OrdinalIgnoreCase) ||
                                n.Contains("Midsummer") || n.Contains("Helmet") || n.Contains("Bandana") || 
                                n.Contains("Ninja") || n.Contains("Headband") || n.Contains("Crab") || 
                                n.Contains("Mushroom") || n.Contains("Propeller") || n.Contains("Astronaut") || 
                                n.Contains("Chef") || n.Contains("Cook") || n.Contains("Scout") || 
                                n.Contains("Jester") || n.Contains("Wolf") || n.Contains("Plague"))
                            {
                                hatName = n;
                                if (ch.IsLocal) SetLastLocalHatName(hatName);
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }

            // Only the local character gets the remembered name, and only when a real hat was
            // recorded.
            if (ch != null && ch.IsLocal && !string.IsNullOrEmpty(_lastLocalHatName) && _lastLocalHatName != "None")
            {
                hatName = _lastLocalHatName;
                return true;
            }

            hatName = "None";
            return false;
        }

        /// <summary>
        /// Returns true if the player has any of the included substrings in their hat.
        /// E.g. could return true on "Hat_Helmet_01", "Hat_Compa_Helmet_02" when looking for "Helmet"
        /// </summary>
        public static bool HasAnyHat(Character ch, params string[] names)
        {
            if (!TryGetHatName(ch, out string hat))
            {
                if (ch != null && ch.IsLocal && !string.IsNullOrEmpty(_lastLocalHatName))
                    hat = _lastLocalHatName;
                else
                    return false;
            }
            return names.Any(n => hat.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static bool HasHat(Character ch, string expected)
        {
            // Single-name form of HasAnyHat, with the same substring rule.
            return HasAnyHat(ch, expected);
        }
    }

    // ============================================================
    // IMAGE LOADER
    // ============================================================
    public class ImageLoader : MonoBehaviour
    {
        /// <summary>
        /// Assigned by the most recent Awake, so it points to whichever loader was created last.
        /// </summary>
        public static ImageLoader Instance;

        void Awake()
        {
            Instance = this;
            // Keeps the loader and its coroutines alive across scene loads.
            DontDestroyOnLoad(gameObject);
        }

        public void Load(string path, Action<Texture2D> callback)
        {
            StartCoroutine(LoadCoroutine(path, callback));
        }

        IEnumerator LoadCoroutine(string path, Action<Texture2D> callback)
        {
            string url = "file://" + path;
            using UnityWebRequest request = UnityWebRequestTexture.GetTexture(url);
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError(request.error);
                callback(null);
            }
            else
            {
                Texture2D tex = DownloadHandlerTexture.GetContent(request);
                callback(tex);
            }
        }
    }
}
