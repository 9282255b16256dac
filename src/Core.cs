/*
 * Keeps a suppression level between 0 and 1, raises it when another shooter's bullet passes close
 * to the player's head or when the player takes damage, and shows it each frame as a dark overlay
 * fixed to the head plus low-pass muffling and lower listener volume. Two Harmony postfixes, one
 * on Projectile.SetBulletObject and one on a TakeDamage method found by reflection, feed the level
 * through Suppress. Suppress raises _target, restarts the hold timer and lifts _current at once.
 * OnUpdate holds the target, then decays it, smooths _current toward it and hands the result to
 * the visual and audio code. The level is static state shared by the static patches and the
 * instance update loop. Each scene load puts back the captured volume and drops cached overlay and
 * listener references so they are rebuilt for the new rig.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;

[assembly: MelonInfo(typeof(SuppressionMod.Core), "SuppressionMod", "1.0.0", null)]

namespace SuppressionMod
{
    public class Core : MelonMod
    {
        // ===== TUNING CONSTANTS =====
        private const float NearMissRadius      = 4.2f;   // meters - close call threshold
        /// <summary>
        /// IsLocalPlayersBullet uses this as its last check: a muzzle closer than this to either
        /// hand counts as the player's own shot.
        /// </summary>
        private const float OwnBulletHandDist    = 0.5f;   // meters - filter own bullets
        /// <summary>
        /// After each Suppress call, _target stays where it is for this many seconds before decay
        /// starts.
        /// </summary>
        private const float HoldTime             = 0.35f;  // seconds - linger after shots
        /// <summary>
        /// Decay moves _target by deltaTime / DecayTime per frame, so a full 1.0 target falls to 0
        /// in 3 seconds once the hold ends.
        /// </summary>
        private const float DecayTime            = 3.0f;   // seconds - recovery time
        /// <summary>
        /// The smoothing factor is 1 - exp(-12 * dt); at 60 fps (dt about 0.0167) it closes about
        /// 18% of the gap each frame, whatever the frame rate.
        /// </summary>
        private const float SmoothingSpeed       = 12f;    // exponential smoothing
        private const float MaxVignetteAlpha     = 0.95f;  // max edge darkness
        private const float MaxFlatDarken        = 0.35f;  // max full-screen darken amount
        private const float MinLowpassHz         = 900f;   // extreme muffle at max suppression
        /// <summary>
        /// Besides the volume floor, this also weights the proximity term in the near-miss amount.
        /// </summary>
        private const float MinVolumeScale       = 0.55f;  // ~45% volume reduction at max
        /// <summary>
        /// Heads farther than this along the bullet's path are ignored, even if they lie close to
        /// its line.
        /// </summary>
        private const float MaxTrackingDist      = 75f;    // meters - max distance along trajectory
        // =============================

        private static MelonPreferences_Category _cat;
        /// <summary>
        /// Entries are read live wherever they are used, and the menu writes them through SetPref.
        /// </summary>
        private static MelonPreferences_Entry<bool>  _prefEnabled;
        private static MelonPreferences_Entry<bool>  _prefVignette;
        private static MelonPreferences_Entry<bool>  _prefFlatDarken;
        private static MelonPreferences_Entry<bool>  _prefMuffle;
        private static MelonPreferences_Entry<bool>  _prefVolumeDuck;
        private static MelonPreferences_Entry<bool>  _prefHitFlash;
        private static MelonPreferences_Entry<bool>  _prefNearMiss;
        /// <summary>
        /// Every Suppress amount is multiplied by this value; the menu offers 0.1 to 2.0.
        /// </summary>
        private static MelonPreferences_Entry<float> _prefIntensity;
        private static MelonPreferences_Entry<bool>  _prefDebug;

        /// <summary>
        /// Usable only after SetupPreferences has created the entry.
        /// </summary>
        private static bool Enabled => _prefEnabled.Value;
        private static bool DebugLog => _prefDebug.Value;

        /// <summary>
        /// _target is the level Suppress raises and decay lowers, _current is the smoothed value
        /// that is drawn, and _holdTimer counts the seconds left before decay resumes.
        /// </summary>
        private static float _target;
        private static float _current;
        private static float _holdTimer;

        // Overlay state
        private GameObject _overlayRoot;
        private Image _vignette;
        private Image _flat;
        /// <summary>
        /// The sprite is not cleared on scene load, so it is built only once per session.
        /// </summary>
        private Sprite _vignetteSprite;

        // Audio state
        private AudioListener _listener;
        private AudioLowPassFilter _lowpass;
        /// <summary>
        /// Listener volume captured before any ducking, and put back when suppression ends or a
        /// scene loads.
        /// </summary>
        private float _baseVolume = 1f;
        private bool _volumeCaptured;
        /// <summary>
        /// Throttles the search for an AudioListener to one attempt per second while none is
        /// cached.
        /// </summary>
        private float _listenerSearchTimer;

        /// <summary>
        /// Caps the remote-bullet debug message at 30 lines.
        /// </summary>
        private static int _debugCount;

        public override void OnInitializeMelon()
        {
            // Preferences must exist before the menu reads their values and before either patch
            // can run.
            SetupPreferences();
            SetupMenu();

            try
            {
                // Harmony binds the postfix's startTransform, EmittingRigidbody and proxy by
                // parameter name, so they must match the patched method's names.
                var m = AccessTools.Method(typeof(Projectile),
                    nameof(Projectile.SetBulletObject));
                HarmonyInstance.Patch(m,
                    postfix: new HarmonyMethod(typeof(Core).GetMethod(nameof(SetBulletObjectPostfix),
                        BindingFlags.Static | BindingFlags.NonPublic)));
                LoggerInstance.Msg("Patched Projectile.SetBulletObject with trajectory ray checking.");
            }
            catch (Exception e) { LoggerInstance.Error($"Projectile patch failed: {e}"); }

            // Kept separate so a failed projectile patch does not stop hit detection from being
            // patched.
            TryPatchPlayerDamage();
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // Only restores the volume if it was captured; otherwise the default _baseVolume of 1
            // would overwrite the player's setting.
            if (_volumeCaptured) AudioListener.volume = _baseVolume;
            _target = _current = 0f;
            // The old overlay was parented to the previous scene's head, so clearing the reference
            // makes EnsureOverlay build a new one.
            _overlayRoot = null;  // force rebuild on new rig
            _listener = null;
            _lowpass = null;
            _volumeCaptured = false;
        }

        public override void OnUpdate()
        {
            // While disabled, every level is zeroed so the apply calls below remove the overlay
            // and restore the volume.
            if (!Enabled) { _target = _current = 0f; _holdTimer = 0f; }
            else
            {
                // The target is frozen while the hold timer runs.
                if (_holdTimer > 0f) _holdTimer -= Time.deltaTime;
                else _target = Mathf.MoveTowards(_target, 0f, Time.deltaTime / DecayTime);
                _current = Mathf.Lerp(_current, _target, 1f - Mathf.Exp(-SmoothingSpeed * Time.deltaTime));
                // Snapping to exactly zero lets the 0.002 thresholds in ApplyVisuals and
                // ApplyAudio switch effects off.
                if (_current < 0.001f && _target <= 0f) _current = 0f;
            }

            // These run even while disabled so the effects are cleared.
            EnsureOverlay();
            ApplyVisuals(_current);
            ApplyAudio(_current);
        }

        // ===== MENU =====

        private static void SetupPreferences()
        {
            _cat           = MelonPreferences.CreateCategory("Suppression");
            _prefEnabled   = _cat.CreateEntry("Enabled",          true);
            _prefVignette  = _cat.CreateEntry("Vignette",         true);
            _prefFlatDarken= _cat.CreateEntry("FlatDarken",       true);
            _prefMuffle    = _cat.CreateEntry("AudioMuffle",      true);
            _prefVolumeDuck= _cat.CreateEntry("VolumeReduce",     true);
            _prefNearMiss  = _cat.CreateEntry("NearMissTrigger",  true);
            _prefHitFlash  = _cat.CreateEntry("HitTrigger",       true);
            _prefIntensity = _cat.CreateEntry("Intensity",        1f);
            _prefDebug     = _cat.CreateEntry("DebugLog",         false);
        }

        private void SetupMenu()
        {
            try
            {
                // Each toggle writes through SetPref, so a change is saved as soon as it is made.
                var page = Page.Root.CreatePage("Suppression", new Color(0.9f, 0.3f, 0.2f));
                page.CreateBool("Enabled (Master)",   Color.green,  _prefEnabled.Value,    v => { SetPref(_prefEnabled, v); });

                var visPage = page.CreatePage("Visual Effects", Color.white);
                visPage.CreateBool("Vignette (edge darkening)", Color.white, _prefVignette.Value,  v => { SetPref(_prefVignette, v); });
                visPage.CreateBool("Flat Darkening (full screen)", Color.white, _prefFlatDarken.Value, v => { SetPref(_prefFlatDarken, v); });

                var audPage = page.CreatePage("Audio Effects", Color.cyan);
                audPage.CreateBool("Muffling (low-pass)",    Color.cyan,  _prefMuffle.Value,    v => { SetPref(_prefMuffle, v); });
                audPage.CreateBool("Volume Reduction",        Color.cyan,  _prefVolumeDuck.Value,v => { SetPref(_prefVolumeDuck, v); });

                var trigPage = page.CreatePage("Triggers", Color.yellow);
                trigPage.CreateBool("Near Misses",  Color.yellow, _prefNearMiss.Value,  v => { SetPref(_prefNearMiss, v); });
                trigPage.CreateBool("Getting Hit",  Color.yellow, _prefHitFlash.Value,  v => { SetPref(_prefHitFlash, v); });

                // Step of 0.1, starting at the saved value, within 0.1 to 2.0.
                page.CreateFloat("Intensity", Color.white, 0.1f, _prefIntensity.Value, 0.1f, 2.0f,
                    v => { SetPref(_prefIntensity, v); });
                page.CreateBool("Debug Logging", Color.gray, _prefDebug.Value, v => { SetPref(_prefDebug, v); });
            }
            catch (Exception e) { LoggerInstance.Error($"BoneMenu setup failed: {e}"); }
        }

        private static void SetPref<T>(MelonPreferences_Entry<T> entry, T value)
        {
            entry.Value = value;
            // Writes all preferences to disk on each change.
            MelonPreferences.Save();
        }

        // ===== SUPPRESSION =====

        private static void Suppress(float amount)
        {
            // Ignored while the master switch is off.
            if (!Enabled) return;
            // Example: at intensity 1 from rest, Suppress(0.5) sets _target to 0.5 and _current to
            // max(0, 0.4) = 0.4, so the effect shows at once instead of ramping up.
            amount *= _prefIntensity.Value;
            _target = Mathf.Clamp01(_target + amount);
            _holdTimer = HoldTime;
            _current = Mathf.Max(_current, _target * 0.8f);
        }

        // ===== PROJECTILE POSTFIX =====

        private static void SetBulletObjectPostfix(Projectile __instance, Transform startTransform, Rigidbody EmittingRigidbody, TriggerRefProxy proxy)
        {
            try
            {
                // Skipped while the mod is off or the near-miss trigger is off.
                if (!Enabled || !_prefNearMiss.Value) return;
                if (__instance == null) return;
                // The player's own shots are filtered out so firing does not suppress the shooter.
                if (IsLocalPlayersBullet(startTransform, EmittingRigidbody, proxy)) return;

                if (DebugLog)
                {
                    if (_debugCount++ < 30) MelonLogger.Msg("[Suppression] Remote bullet spawned. Origin proxy: " + (proxy != null ? proxy.name : "null"));
                }

                var head = GetHead();
                // With no head or main camera there is no point to measure the miss against.
                if (head == null) return;

                // Falls back to the projectile's own transform when no start transform was passed.
                Vector3 origin = startTransform != null ? startTransform.position : __instance.transform.position;
                Vector3 dir = startTransform != null ? startTransform.forward : __instance.transform.forward;
                dir.Normalize();

                Vector3 headPos = head.position;

                // Distance along the bullet's trajectory to our head
                float distAlongRay = Vector3.Dot(headPos - origin, dir);

                // If the projectile is flying towards us or past us
                if (distAlongRay > 0f && distAlongRay < MaxTrackingDist)
                {
                    // Projects the head onto the bullet's line; the distance from there to the
                    // head is how closely the bullet passed.
                    Vector3 closestPoint = origin + dir * distAlongRay;
                    float missDist = Vector3.Distance(headPos, closestPoint);

                    if (missDist <= NearMissRadius)
                    {
                        // Fade intensity inversely as it gets farther from head
                        // 4.2m (max) -> 0% addition
                        // 0.0m -> 100% addition
                        float proximity = 1f - (missDist / NearMissRadius);
                        // At missDist 2.1, proximity is 0.5, so add = 0.25 + 0.25 * 0.55 = 0.3875;
                        // at 0.2 m, proximity is about 0.952, so add = 0.25 + 0.499 + 0.15 ≈
                        // 0.899; at the radius edge, add is 0.25.
                        float add = 0.25f + (proximity * proximity) * MinVolumeScale + (missDist < 0.3f ? 0.15f : 0f);
                        Suppress(add);
                        if (DebugLog)
                            MelonLogger.Msg($"[Suppression] NEAR MISS DETECTED! Passed {missDist:F2}m from head. Added {add:F2} suppression.");
                    }
                }
            }
            catch (Exception ex) { if (DebugLog) MelonLogger.Warning("[Suppression] postfix error: " + ex.Message); }
        }

        // ===== DAMAGE PATCH =====

        private void TryPatchPlayerDamage()
        {
            try
            {
                // Searches loaded assemblies whose names contain either string, treats assemblies
                // that fail GetTypes as empty, and takes the first type named Player_Health.
                var type = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => a.GetName().Name.Contains("Assembly-CSharp") || a.GetName().Name.Contains("SLZ.Marrow"))
                    .SelectMany(a => { try { return a.GetTypes(); } catch { return Array.Empty<Type>(); } })
                    .FirstOrDefault(t => t.Name == "Player_Health");
                // If there are several overloads, only the first public instance TakeDamage found
                // is patched.
                var method = type?.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "TakeDamage");
                // Without the method the hit trigger does nothing, but near misses still work.
                if (method == null) { LoggerInstance.Warning("Player_Health.TakeDamage not found - hit detection disabled."); return; }
                HarmonyInstance.Patch(method,
                    postfix: new HarmonyMethod(typeof(Core).GetMethod(nameof(DamagePostfix),
                        BindingFlags.Static | BindingFlags.NonPublic)));
                LoggerInstance.Msg($"Patched {type.FullName}.TakeDamage");
            }
            catch (Exception e) { LoggerInstance.Error($"Damage patch failed: {e}"); }
        }

        /// <summary>
        /// Harmony binds damage by name from the patched method; any positive hit adds 1.0 times
        /// intensity, so at intensity 1 the target is saturated.
        /// </summary>
        private static void DamagePostfix(float damage)
        {
            if (!_prefHitFlash.Value) return;
            if (damage > 0f) Suppress(1.0f);
        }

        // ===== UTILITIES =====

        private static bool IsLocalPlayersBullet(Transform muzzle, Rigidbody emitter, TriggerRefProxy proxy)
        {
            try
            {
                // Three checks run in turn, each in its own try so a failure falls through to the
                // next; any match marks the bullet as the player's.
                var rig = BoneLib.Player.RigManager;
                if (rig != null)
                {
                    var rt = rig.transform;
                    // A proxy or emitter inside the player's rig hierarchy means the player fired
                    // it.
                    if (proxy != null && proxy.transform.IsChildOf(rt)) return true;
                    if (emitter != null && emitter.transform.IsChildOf(rt)) return true;
                }
            }
            catch { }

            try
            {
                if (muzzle != null)
                {
                    foreach (var hand in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
                    {
                        if (hand == null) continue;
                        var held = BoneLib.Player.GetObjectInHand(hand);
                        if (held == null) continue;
                        var ht = held.transform;
                        // Counts as the player's when the muzzle is the held object, is inside it,
                        // or contains it.
                        if (ht == muzzle || muzzle.IsChildOf(ht) || ht.IsChildOf(muzzle))
                            return true;
                    }
                }
            }
            catch { }

            try
            {
                if (muzzle != null)
                {
                    var mp = muzzle.position;
                    // Both hands share one try, so an exception on the left hand also skips the
                    // right-hand test.
                    if (Vector3.Distance(mp, BoneLib.Player.LeftHand.transform.position) < OwnBulletHandDist) return true;
                    if (Vector3.Distance(mp, BoneLib.Player.RightHand.transform.position) < OwnBulletHandDist) return true;
                }
            }
            catch { }

            // Treated as a remote bullet when no check matched.
            return false;
        }

        private static Transform GetHead()
        {
            try { if (BoneLib.Player.Head != null) return BoneLib.Player.Head; } catch { }
            // Falls back to the main camera when the player's head is unavailable or throws.
            return Camera.main != null ? Camera.main.transform : null;
        }

        // ===== OVERLAY VISUALS =====

        private void EnsureOverlay()
        {
            // Built once per scene and only after a head exists to parent it to.
            if (_overlayRoot != null) return;
            var head = GetHead();
            if (head == null) return;

            // Build vignette sprite once
            if (_vignetteSprite == null)
            {
                const int sz = 64;
                var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int y = 0; y < sz; y++)
                    for (int x = 0; x < sz; x++)
                    {
                        // Maps pixel coordinates to -1..1 so r is the normalized distance from the
                        // centre.
                        float nx = (x / (float)(sz - 1) - 0.5f) * 2f;
                        float ny = (y / (float)(sz - 1) - 0.5f) * 2f;
                        float r = Mathf.Sqrt(nx * nx + ny * ny);
                        // Transparent inside r 0.25 and opaque from r 1.1; an edge midpoint (r =
                        // 1) gives InverseLerp 0.882 and SmoothStep about 0.962, and the corners
                        // are fully dark.
                        float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 1.1f, r));
                        tex.SetPixel(x, y, new Color(0f, 0f, 0f, a));
                    }
                // Uploads the SetPixel changes to the GPU; without it the sprite stays blank.
                tex.Apply();
                _vignetteSprite = Sprite.Create(tex, new Rect(0, 0, sz, sz), new Vector2(0.5f, 0.5f), 100f);
            }

            _overlayRoot = new GameObject("SuppressionOverlay");
            // Parented to the head so it follows the view, 0.15 m in front of it.
            _overlayRoot.transform.SetParent(head, false);
            _overlayRoot.transform.localPosition = new Vector3(0, 0, 0.15f);
            _overlayRoot.transform.localRotation = Quaternion.identity;
            // A 1200-unit canvas at scale 0.0008 is 0.96 m wide, which fills the view at that
            // distance.
            _overlayRoot.transform.localScale = Vector3.one * 0.0008f;

            var canvas = _overlayRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            // A very high sorting order draws it over other world-space canvases.
            canvas.sortingOrder = 32000;
            _overlayRoot.GetComponent<RectTransform>().sizeDelta = new Vector2(1200, 1200);

            _vignette = MakeImage("Vignette", _vignetteSprite);
            _flat     = MakeImage("Flat", null);

            // Starts fully transparent until ApplyVisuals sets an alpha.
            _vignette.color = new Color(0, 0, 0, 0);
            _flat.color     = new Color(0, 0, 0, 0);
        }

        private Image MakeImage(string name, Sprite sprite)
        {
            // Each image is stretched to fill the canvas and has raycasting off, so it does not
            // block UI pointer input.
            var go = new GameObject(name);
            go.transform.SetParent(_overlayRoot.transform, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            var img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            return img;
        }

        private void ApplyVisuals(float intensity)
        {
            if (_overlayRoot == null || _vignette == null || _flat == null) return;

            bool vig  = _prefVignette.Value;
            bool flat = _prefFlatDarken.Value;

            float vigAlpha  = vig  ? intensity * MaxVignetteAlpha  : 0f;
            float flatAlpha = flat ? intensity * MaxFlatDarken     : 0f;

            // The whole overlay is turned off when both alphas are negligible.
            _overlayRoot.SetActive(vigAlpha > 0.002f || flatAlpha > 0.002f);
            _vignette.color = new Color(0, 0, 0, vigAlpha);
            _flat.color     = new Color(0, 0, 0, flatAlpha);
        }

        // ===== AUDIO MUFFLING =====

        private void ApplyAudio(float intensity)
        {
            // Find AudioListener and add low-pass filter
            if (_listener == null)
            {
                _listenerSearchTimer -= Time.deltaTime;
                // The timer starts at 0, so the first search runs at once and later misses retry
                // once a second.
                if (_listenerSearchTimer > 0f) return;
                _listenerSearchTimer = 1f;

                _listener = UnityEngine.Object.FindObjectOfType<AudioListener>();
                if (_listener == null) return;

                // Reuses an existing filter on the listener instead of adding a second one.
                _lowpass = _listener.gameObject.GetComponent<AudioLowPassFilter>();
                if (_lowpass == null)
                    _lowpass = _listener.gameObject.AddComponent<AudioLowPassFilter>();
                // Starts neutral and disabled until suppression needs it.
                _lowpass.cutoffFrequency = 22000f;  // effectively off
                _lowpass.lowpassResonanceQ = 1f;
                _lowpass.enabled = false;
            }

            if (!_volumeCaptured)
            {
                // Captured once per scene, after a listener is found and before any ducking.
                _baseVolume = AudioListener.volume;
                _volumeCaptured = true;
            }

            bool muffle = _prefMuffle.Value;
            bool duck   = _prefVolumeDuck.Value;

            // With no level or both audio effects off, the filter is disabled and the volume
            // restored.
            if (intensity <= 0.002f || (!muffle && !duck))
            {
                if (_lowpass != null && _lowpass.enabled) _lowpass.enabled = false;
                AudioListener.volume = _baseVolume;
                return;
            }

            if (_lowpass != null)
            {
                if (muffle)
                {
                    _lowpass.enabled = true;
                    // Non-linear: more suppression = more extreme muffling
                    float logLow  = Mathf.Log(22000f);
                    float logTarget = Mathf.Log(MinLowpassHz);
                    // Interpolating in log space makes the cutoff fall evenly in pitch; intensity
                    // 0.5 gives sqrt(22000 * 900), about 4450 Hz.
                    _lowpass.cutoffFrequency = Mathf.Exp(Mathf.Lerp(logLow, logTarget, intensity));
                }
                else if (_lowpass.enabled)
                    _lowpass.enabled = false;
            }

            // Intensity 1 gives 55% of the base volume, and 0.5 gives 77.5%.
            AudioListener.volume = duck
                ? _baseVolume * Mathf.Lerp(1f, MinVolumeScale, intensity)
                : _baseVolume;
        }
    }
}
