/*
 * Gives the local player's character a day/night aura. Each frame, Update checks whether the wolf
 * role applies. On first use it builds the ring orb and the label, then pulses and tints the
 * rings. Once per second it either heals or injures characters inside a sphere and swaps climb and
 * sprint speed between day and night values. Effects reach other players through RPCs on their
 * ClassModNetwork, with a local fallback. Every speed change is computed from the base speeds
 * captured in Start. ResetState, also run from OnDisable, restores those speeds and hides the orb,
 * the label and the chicken look.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PeakClassMod.Utils;
using TMPro;
using System;

namespace PeakClassMod.Handlers
{
    public class WolfHandler : MonoBehaviour
    {
        /// <summary>
        /// Holds the single handler for the local character. A second local handler removes itself
        /// in Start, and OnDestroy clears this only if it still points at that instance.
        /// </summary>
        private static WolfHandler _localInstance;

        private Character _character;
        private ClassModNetwork _network;
        private CharacterClimbing _characterClimbing;
        private CharacterMovement _characterMovement;
        /// <summary>
        /// Read once in Start. Every later speed change multiplies these rather than the current
        /// value, so repeated ticks never compound: a day climb with base 2 stays at 2 × 1.3 = 2.6.
        /// </summary>
        private float _baseClimbSpeed;
        private float _baseSprintSpeed;
        /// <summary>
        /// Set once any speed has been written, so ResetState restores speeds only when this
        /// handler changed them.
        /// </summary>
        private bool _statsModified = false;
        /// <summary>
        /// Time.time at which the next heal or damage tick may run. The value 0 lets the first
        /// active frame tick at once.
        /// </summary>
        private float _nextEffectTime = 0f;
        /// <summary>
        /// Last tick time per target, shared by healing and damage. A character touched by either
        /// waits at least one second before being touched again. ResetState clears it.
        /// </summary>
        private Dictionary<Character, float> _lastHitTime = new Dictionary<Character, float>();

        // UI
        private TextMeshProUGUI _timeTextComponent;

        /// <summary>
        /// Sets both the reach of the OverlapSphere in HealFriends and DamageAndFeedOnFriends and
        /// the radius of the drawn rings, so the visible rings match the affected area.
        /// </summary>
        private const float EFFECT_RADIUS = 10f;
        private const float ORB_PULSE_SPEED = 2.5f;
        private const float ORB_PULSE_AMPLITUDE = 0.25f;
        private const float LINE_BASE_WIDTH = 0.25f;
        /// <summary>
        /// A root object, not parented to the character, that LateUpdate moves each frame. Its
        /// child _orbContainer carries the rotation, so the anchor itself stays world-aligned.
        /// </summary>
        private GameObject _effectAnchor;
        private GameObject _orbContainer;
        private LineRenderer _ringEquator;
        private LineRenderer _ringVertical1;
        private LineRenderer _ringVertical2;

        private void Start()
        {
            _character = GetComponent<Character>();
            _network = GetComponent<ClassModNetwork>();
            _characterClimbing = GetComponent<CharacterClimbing>();
            _characterMovement = GetComponent<CharacterMovement>();

            if (_characterMovement != null)
            {
                _baseSprintSpeed = _characterMovement.sprintMultiplier;
            }

            if (_characterClimbing != null)
            {
                _baseClimbSpeed = _characterClimbing.climbSpeed;
            }

            // Singleton check for local instance
            if (_character != null && _character.IsLocal)
            {
                // Another component is already registered as the local instance. Destroy(this)
                // removes only this component, and the return skips registering it.
                if (_localInstance != null && _localInstance != this)
                {
                    Destroy(this);
                    return;
                }
                _localInstance = this;
            }
        }

        private void Update()
        {
            // Everything below runs only on the client whose character is local, so remote copies
            // of the handler stay idle.
            if (_character == null || !_character.IsLocal) return;

            // Resets and stops only when both checks fail. Either the global wolf flag or this
            // character being a wolf keeps the handler running.
            if (!ClassManager.IsWolfActive() && !ClassCheckUtil.IsWolf(_character))
            {
                ResetState();
                return;
            }

            // The orb and the label are built together on the first active frame. ResetState hides
            // them without destroying them, so later activations reuse them. CreateUI is therefore
            // never retried, even if it found no canvas.
            if (_effectAnchor == null)
            {
                Create3DOrb();
                CreateUI();
            }

            // Altijd zichtbaar
            if (_timeTextComponent != null && !_timeTextComponent.gameObject.activeSelf)
                _timeTextComponent.gameObject.SetActive(true);

            // Pulseert met hartslag-logica
            float heartbeatPulse = 1f + Mathf.Sin(Time.time * ORB_PULSE_SPEED) * ORB_PULSE_AMPLITUDE;
            // The sine swings heartbeatPulse between 0.75 and 1.25, so the width runs from 0.1875
            // to 0.3125, with one cycle about every 2.5 seconds (2π / 2.5). The vertical rings use
            // 90 percent of that width.
            float pulsatingWidth = LINE_BASE_WIDTH * heartbeatPulse;

            if (_ringEquator != null) _ringEquator.widthMultiplier = pulsatingWidth;
            if (_ringVertical1 != null) _ringVertical1.widthMultiplier = pulsatingWidth * 0.9f;
            if (_ringVertical2 != null) _ringVertical2.widthMultiplier = pulsatingWidth * 0.9f;

            if (_orbContainer != null)
            {
                // Turns the rings 25 degrees per second around the world up axis, one full turn
                // every 14.4 seconds.
                _orbContainer.transform.Rotate(Vector3.up, 25f * Time.deltaTime);
            }

            bool isDay = DaySegmentUtils.IsDay();

            // Other players look edible only at night and only while this character is alive.
            // UpdateChickenVisuals switches a character only when its state differs, so calling it
            // every frame changes nothing once states match.
            UpdateChickenVisuals(!isDay && !_character.IsGhost);

            // A ghost still gets the label updated every frame, but the orb is hidden and the
            // method returns before any tick. The speeds therefore stay at whatever the last
            // living tick set.
            if (_character.IsGhost)
            {
                if (_timeTextComponent != null)
                {
                    // Toon "Day" of "Night" ook als geest
                    _timeTextComponent.text = isDay ? "Day" : "Night";
                }

                SetOrbVisibility(false);
                return;
            }

            SetOrbVisibility(true);

            Color targetColor = isDay ? new Color(0.1f, 1f, 0.3f, 0.9f) : new Color(1f, 0.15f, 0.15f, 0.9f);
            SetOrbColor(targetColor);

            // Ticks at most once per second. Moving _nextEffectTime forward before the work keeps
            // the next tick at least one second away, whatever the effects do.
            if (Time.time >= _nextEffectTime)
            {
                _nextEffectTime = Time.time + 1f;

                if (isDay)
                {
                    if (_timeTextComponent != null) _timeTextComponent.text = "Day";

                    HealFriends();

                    if (_characterClimbing != null)
                    {
                        // By day, climbing is sped up from the base, e.g. a base of 1.0 becomes
                        // 1.0 × 1.3 = 1.3, while sprint returns to its base.
                        _characterClimbing.climbSpeed = _baseClimbSpeed * ClassBalance.WOLF_CLIMB_SPEED_MULT;
                        _statsModified = true;
                    }
                    if (_characterMovement != null)
                    {
                        _characterMovement.sprintMultiplier = _baseSprintSpeed; // reset naar base is voldoende
                        _statsModified = true;
                    }
                }
                else
                {
                    if (_timeTextComponent != null) _timeTextComponent.text = "Night";

                    // By night, nearby characters are injured and the wolf is fed. The bonuses
                    // then swap: climb returns to base and sprint is multiplied.
                    DamageAndFeedOnFriends();

                    if (_characterClimbing != null)
                    {
                        _characterClimbing.climbSpeed = _baseClimbSpeed;
                        _statsModified = true;
                    }
                    if (_characterMovement != null)
                    {
                        _characterMovement.sprintMultiplier = _baseSprintSpeed * ClassBalance.WOLF_SPRINT_SPEED_MULT;
                        _statsModified = true;
                    }
                }
            }
        }

        /// <summary>
        /// Maakt alle andere spelers (behalve de wolf en bots) kannibaliseerbaar tijdens nacht, of stopt dit.
        /// </summary>
        private void UpdateChickenVisuals(bool enable)
        {
            // Any exception while walking the character list is swallowed, so a failing
            // customization call cannot stop Update.
            try
            {
                List<Character> all = Character.AllCharacters;
                if (all == null) return;
                for (int i = 0; i < all.Count; i++)
                {
                    Character c = all[i];
                    // Skips empty entries, this wolf itself and bots. Everyone else is switched,
                    // whether or not they are in range.
                    if (c == null || c == _character || c.isBot) continue;
                    if (c.refs?.customization != null)
                    {
                        if (enable)
                        {
                            // The isCannibalizable checks make each call do nothing for characters
                            // already in the wanted state.
                            if (!c.refs.customization.isCannibalizable)
                                c.refs.customization.BecomeChicken();
                        }
                        else
                        {
                            if (c.refs.customization.isCannibalizable)
                                c.refs.customization.BecomeHuman();
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>Reset alle aangepaste stats naar base-waarden.</summary>
        public void ResetState()
        {
            if (_statsModified)
            {
                // The > 0 checks skip a restore when Start found no component and left the base at
                // 0, which would otherwise write a zero speed.
                if (_characterClimbing != null && _baseClimbSpeed > 0f)
                    _characterClimbing.climbSpeed = _baseClimbSpeed;
                if (_characterMovement != null && _baseSprintSpeed > 0f)
                    _characterMovement.sprintMultiplier = _baseSprintSpeed;
                _statsModified = false;
            }
            SetOrbVisibility(false);
            UpdateChickenVisuals(false);
            if (_timeTextComponent != null && _timeTextComponent.gameObject.activeSelf)
                _timeTextComponent.gameObject.SetActive(false);
            // Zeroing the tick time and clearing the per-target times lets the next activation
            // tick at once on every target.
            _nextEffectTime = 0f;
            _lastHitTime.Clear();
        }

        /// <summary>
        /// Disabling the component restores speeds and visuals immediately, since Update stops
        /// running while the component is disabled.
        /// </summary>
        private void OnDisable()
        {
            ResetState();
        }

        public void DamageAndFeedOnFriends()
        {
            // Returns unless this client owns the character's view, so only the owner applies
            // damage.
            if (_character?.refs?.view == null || !_character.refs.view.IsMine) return;
            // Finds colliders within EFFECT_RADIUS of the aura center. One character usually
            // yields several colliders, which GetComponentInParent maps back to the same
            // Character.
            Collider[] hitColliders = Physics.OverlapSphere(GetRealPlayerPosition(), EFFECT_RADIUS);
            // Removes duplicates among those colliders within one call, so each character is hit
            // at most once per tick.
            HashSet<Character> checkedCharacters = new HashSet<Character>();
            bool didFeed = false;

            foreach (Collider hitCollider in hitColliders)
            {
                Character enemy = hitCollider.GetComponentInParent<Character>();
                if (enemy == null || enemy == _character || checkedCharacters.Contains(enemy)) continue;

                checkedCharacters.Add(enemy);
                float currentTime = Time.time;

                if (!_lastHitTime.ContainsKey(enemy) || currentTime - _lastHitTime[enemy] >= 1.0f)
                {
                    _lastHitTime[enemy] = currentTime;

                    ClassModNetwork netEnemy = enemy.GetComponent<ClassModNetwork>();
                    // The RPC runs on the target's owning client with an injury amount of 0.05.
                    // When the target lacks the network component or an owner, the injury is added
                    // here instead.
                    if (netEnemy != null && netEnemy.photonView != null && enemy.photonView != null && enemy.photonView.Owner != null)
                    {
                        netEnemy.photonView.RPC(
                            "RPC_ApplyWolfDamage",
                            enemy.photonView.Owner,
                            0.05f);
                    }
                    else
                    {
                        // Fallback: lokale character
                        AfflictionHelper.AddStatus(enemy, CharacterAfflictions.STATUSTYPE.Injury, 0.05f, false, true, true, true, false);
                    }

                    // Set for every target hit, whichever path applied the injury.
                    didFeed = true;
                }
            }

            // Hunger drops by a flat 0.1 per tick whenever at least one character was hit, no
            // matter how many: hitting three characters still removes only 0.1.
            if (didFeed)
            {
                if (_character.refs?.afflictions != null)
                {
                    _character.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.1f, false, false);
                }
            }
        }

        /// <summary>
        /// Uses the same owner guard, search and per-target timing as DamageAndFeedOnFriends, but
        /// sends a 0.025 injury reduction and gives the wolf nothing.
        /// </summary>
        public void HealFriends()
        {
            if (_character?.refs?.view == null || !_character.refs.view.IsMine) return;
            Collider[] hitColliders = Physics.OverlapSphere(GetRealPlayerPosition(), EFFECT_RADIUS);
            HashSet<Character> checkedCharacters = new HashSet<Character>();

            foreach (Collider hitCollider in hitColliders)
            {
                Character ally = hitCollider.GetComponentInParent<Character>();
                if (ally == null || ally == _character || checkedCharacters.Contains(ally)) continue;

                checkedCharacters.Add(ally);
                float currentTime = Time.time;

                if (!_lastHitTime.ContainsKey(ally) || currentTime - _lastHitTime[ally] >= 1.0f)
                {
                    _lastHitTime[ally] = currentTime;

                    ClassModNetwork netAlly = ally.GetComponent<ClassModNetwork>();
                    if (netAlly != null && netAlly.photonView != null && ally.photonView != null && ally.photonView.Owner != null)
                    {
                        netAlly.photonView.RPC(
                            "RPC_ApplyWolfHeal",
                            ally.photonView.Owner,
                            0.025f);
                    }
                    else
                    {
                        // Fallback: lokale character
                        ally.refs?.afflictions?.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.025f, false, false);
                    }
                }
            }
        }

        /// <summary>
        /// Runs after every Update, so the anchor follows the position computed in this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (_effectAnchor == null) return;
            _effectAnchor.transform.position = GetRealPlayerPosition();
        }

        // Robuuste positie voor 3rd/1st-person.
        private Vector3 GetRealPlayerPosition()
        {
            // For the local player, the center is the main camera lowered by one unit, e.g. a
            // camera at (4, 12, 7) gives (4, 11, 7). The other branches serve a non-local
            // character or a scene without a main camera.
            if (_character != null && _character.IsLocal && Camera.main != null)
            {
                Vector3 camPos = Camera.main.transform.position;
                // Orb onder de speler: genoeg sfeer zonder de view te blokkeren.
                return new Vector3(camPos.x, camPos.y - 1f, camPos.z);
            }

            if (_character != null)
            {
                Transform animRoot = _character.transform.Find("animationPosition");
                if (animRoot != null)
                {
                    return animRoot.position;
                }

                return _character.transform.position;
            }

            // Reached only when no character was found; the effects then center on the world
            // origin.
            return Vector3.zero;
        }

        private void OnDestroy()
        {
            if (_localInstance == this)
            {
                _localInstance = null;
            }

            // Zorg dat alle andere spelers weer normale karakters zijn als de wolf sterft of loskomt
            UpdateChickenVisuals(false);

            if (_effectAnchor != null)
            {
                // Destroying the anchor also destroys the ring objects parented under it, but not
                // the material they share.
                if (_ringEquator != null) Destroy(_ringEquator.sharedMaterial);
                Destroy(_effectAnchor);
            }

            // The label sits on the HUD canvas, not under this object.
            if (_timeTextComponent != null) Destroy(_timeTextComponent.gameObject);
        }

        /// <summary>
        /// Builds one anchor, one rotating container and three rings that share one material, all
        /// with radius EFFECT_RADIUS.
        /// </summary>
        private void Create3DOrb()
        {
            _effectAnchor = new GameObject("Wolf3DOrbAnchor");
            _effectAnchor.transform.position = GetRealPlayerPosition();

            // Kindobject dat we kunnen draaien voor effect
            _orbContainer = new GameObject("OrbRings");
            _orbContainer.transform.SetParent(_effectAnchor.transform, false);
            _orbContainer.transform.localPosition = Vector3.zero;
            _orbContainer.transform.localRotation = Quaternion.identity;

            // Materiaal: eenvoudige unlit-shader
            Material lineMat = new Material(
                Shader.Find("Sprites/Default") ??
                Shader.Find("GUI/Text Shader") ??
                Shader.Find("Unlit/Color")
            );

            // Ring 1: Evenaar (XZ-vlak)
            _ringEquator = CreateRing("Equator", _orbContainer.transform, lineMat);
            // Each ring is drawn from two perpendicular unit axes: this one in the XZ plane, then
            // the XY and ZY planes, giving three circles at right angles to one another.
            DrawCircleRing(_ringEquator, EFFECT_RADIUS, Vector3.right, Vector3.forward);

            // Ring 2: Meridiaan langs XY-vlak
            _ringVertical1 = CreateRing("Meridian1", _orbContainer.transform, lineMat);
            DrawCircleRing(_ringVertical1, EFFECT_RADIUS, Vector3.right, Vector3.up);

            // Ring 3: Meridiaan langs YZ-vlak (haaks op Ring 2)
            _ringVertical2 = CreateRing("Meridian2", _orbContainer.transform, lineMat);
            DrawCircleRing(_ringVertical2, EFFECT_RADIUS, Vector3.forward, Vector3.up);
        }

        /// <summary>
        /// Helper methode om de LineRenderer-componenten aan te maken en netjes in te stellen.
        /// </summary>
        private LineRenderer CreateRing(string name, Transform parent, Material mat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();

            // Local-space points move and turn with the container, so each circle is computed once
            // and never redrawn.
            lr.useWorldSpace = false;
            // Joins the last point back to the first, so 80 points make a full circle without
            // repeating the start.
            lr.loop = true;
            lr.positionCount = 80; // Meer punten voor een soepelere cirkel bij grotere radius
            lr.startWidth = LINE_BASE_WIDTH;
            lr.endWidth = LINE_BASE_WIDTH;
            lr.material = mat;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;

            return lr;
        }

        /// <summary>
        /// Genereert de punten voor een 3D-cirkelring gebaseerd op twee richtingsvectoren.
        /// </summary>
        private void DrawCircleRing(LineRenderer lr, float radius, Vector3 axisA, Vector3 axisB)
        {
            // The point count is read from the renderer, so it always matches the 80 set in
            // CreateRing.
            int segments = lr.positionCount;
            for (int i = 0; i < segments; i++)
            {
                // Angles step by 2π / 80, which is 4.5 degrees. With the equator axes, i = 20
                // gives angle π/2 and the point (0, 0, 10), and i = 40 gives (-10, 0, 0).
                float angle = (float)i / segments * Mathf.PI * 2f;

                // Combineer beide assen om een 3D-circle te formeren
                Vector3 pointOffset = (axisA * Mathf.Cos(angle) + axisB * Mathf.Sin(angle)) * radius;
                lr.SetPosition(i, pointOffset);
            }
        }

        /// <summary>
        /// Both ends share one color, so the ring has no gradient. This is called every living
        /// frame, with green by day and red by night.
        /// </summary>
        private void SetOrbColor(Color color)
        {
            if (_ringEquator != null)
            {
                _ringEquator.startColor = color;
                _ringEquator.endColor = color;
            }
            if (_ringVertical1 != null)
            {
                _ringVertical1.startColor = color;
                _ringVertical1.endColor = color;
            }
            if (_ringVertical2 != null)
            {
                _ringVertical2.startColor = color;
                _ringVertical2.endColor = color;
            }
        }

        private void SetOrbVisibility(bool visible)
        {
            if (_ringEquator != null) _ringEquator.enabled = visible;
            if (_ringVertical1 != null) _ringVertical1.enabled = visible;
            if (_ringVertical2 != null) _ringVertical2.enabled = visible;
        }

        private void CreateUI()
        {
            try
            {
                // Zoek GUIManager of alternatieve Canvases
                GameObject canvasObject = GameObject.Find("GAME/GUIManager/Canvas_HUD");
                // Looks for a parent in this order: a named HUD path, the GUIManager's own object,
                // then the first screen-space overlay canvas.
                if (canvasObject == null && GUIManager.instance != null)
                    canvasObject = GUIManager.instance.gameObject;

                if (canvasObject == null)
                {
                    Canvas foundCanvas = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).FirstOrDefault(c => c.renderMode == RenderMode.ScreenSpaceOverlay);
                    if (foundCanvas != null)
                        canvasObject = foundCanvas.gameObject;
                }

                // Without any canvas the label is not made and _timeTextComponent stays null;
                // every use checks for null.
                if (canvasObject == null) return;

                // Fontasset vinden als gebruikt in het spel (Daruma soort look)
                TMP_FontAsset gameFont = null;
                // Scans all TextMesh Pro texts, inactive ones included, for a matching font. If
                // none is found, the label keeps TextMesh Pro's default font.
                foreach (TextMeshProUGUI tmp in UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (tmp.font != null && tmp.font.name.Contains("Daruma"))
                    {
                        gameFont = tmp.font;
                        break;
                    }
                }

                // Maak een apart object specifiek voor tijd
                GameObject timeTextObject = new GameObject("TimeText");
                timeTextObject.transform.SetParent(canvasObject.transform, false);

                _timeTextComponent = timeTextObject.AddComponent<TextMeshProUGUI>();
                RectTransform timeTransform = timeTextObject.GetComponent<RectTransform>();
                timeTransform.anchoredPosition = new Vector2(930f, 500f);
                _timeTextComponent.fontSize = 40;
                _timeTextComponent.color = Color.white;

                if (gameFont != null) _timeTextComponent.font = gameFont;
            }
            catch (Exception ex)
            {
                // Setup errors only log a warning, leaving in place whatever was created so far.
                PeakClassModPlugin.Log?.LogWarning($"[WolfHandler] UI setup warning: {ex.Message}");
            }
        }
    }
}
