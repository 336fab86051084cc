/*
 * Speeds up a VR player in two ways and offers an on-screen tuning window. A Harmony postfix on
 * the locomotion Update measures the horizontal move each frame while a hand touches something. It
 * adds extra displacement scaled by the smoothed crawl speed, shortened by a sphere sweep. Plugin
 * averages both controllers' velocity into a swing speed and writes a boosted moveSpeed into the
 * move provider, both every frame and in a prefix on the provider's Update. DebugOverlay reads the
 * static speed and multiplier fields that both paths publish on Plugin, and edits the shared
 * ConfigEntry values. Awake must bind every entry before the patches and overlay read them.
 */
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GorillaLocomotion;
using HarmonyLib;
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit;

namespace cylafen
{
    // Crawl speed boost. The extra distance is added as a *displacement* of the player, with all
    // recorded positions (hands, head, body, hand followers) moved by the same amount, so the next
    // frame of locomotion sees a consistent move. A sphere sweep like the head's stops the extra
    // distance at walls.
    [HarmonyPatch(typeof(GorillaLocomotion.Player), "Update")]
    static class CrawlPatch
    {
        // Record the player's position before Update moves it.
        static void Prefix(GorillaLocomotion.Player __instance, out Vector3 __state)
        {
            // Harmony hands this out value to Postfix as __state, so the postfix compares against
            // the position from the start of this same Update call.
            __state = __instance.transform.position;
        }

        // The position change over this Update is the move that was just made.
        static void Postfix(GorillaLocomotion.Player __instance, Vector3 __state)
        {
            // Nothing is measured or added on a zero-time frame, which also keeps the division by
            // dt below finite.
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            Vector3 delta = __instance.transform.position - __state;
            // Vertical motion is dropped, so falling or climbing adds no boost and the extra push
            // stays horizontal.
            delta.y = 0f;

            // Use actual horizontal displacement. If the move is blocked, this is ~0 and nothing is added.
            float dist = delta.magnitude;
            // With no hand contact the sample is 0, so the smoothed CrawlSpeed decays toward 0
            // instead of keeping its last value.
            bool touching = __instance.wasLeftHandTouching || __instance.wasRightHandTouching;
            float speed = touching ? dist / dt : 0f;
            // Exponential smoothing: at 90 fps, 10*dt is about 0.11, so each frame moves
            // CrawlSpeed about 11% toward the new sample. Mathf.Lerp clamps the factor, so a long
            // frame with dt of 0.1 s or more jumps straight to the sample.
            Plugin.CrawlSpeed = Mathf.Lerp(Plugin.CrawlSpeed, speed, 10f * dt);

            if (!touching)
            {
                // Losing hand contact resets the boost instead of freezing it.
                Plugin.CrawlMult = 1f;
                return;
            }

            // An exact zero move has no direction to extend, and extra.normalized below would be
            // zero anyway.
            if (delta == Vector3.zero) return;

            // With the defaults (0.3, 1.5) and CrawlSpeed 0.9, t is 0.5. Speeds under 0.3 give 0
            // and over 1.5 give 1. If min equals max, InverseLerp returns 0, so there is no boost.
            float t = Mathf.InverseLerp(Plugin.CrawlMin.Value, Plugin.CrawlMax.Value, Plugin.CrawlSpeed);
            // Continuing the example with the default cap of 3.5, mult is 1 + 0.5*2.5 = 2.25.
            // Extra below is then 1.25 times this frame's move.
            float mult = Mathf.Lerp(1f, Plugin.CrawlMaxMult.Value, t);
            Plugin.CrawlMult = mult;
            // Multipliers within 0.1% of 1 are skipped, so the cast and displacement don't run for
            // a negligible push.
            if (mult <= 1.001f) return;

            // Distance to add to the move, instead of scaling it.
            Vector3 extra = delta * (mult - 1f);

            // Sweep with the head's sphere, so walls stop the extra distance.
            RaycastHit hit;
            var head = __instance.headCollider;
            // The cast reaches 1 cm past the wanted distance and only tests
            // locomotionEnabledLayers, the same mask the player collides with.
            if (Physics.SphereCast(head.transform.position, head.radius, extra.normalized, out hit,
                                   extra.magnitude + 0.01f, __instance.locomotionEnabledLayers.value))
            {
                // The player stops 1 cm short of the hit surface. Max keeps a hit closer than 1 cm
                // from turning into a backward move.
                extra = extra.normalized * Mathf.Max(0f, hit.distance - 0.01f);
            }
            // Exact zero means the head sphere is already within 1 cm of a wall in that direction.
            if (extra == Vector3.zero) return;

            Displace(__instance, extra);
        }

        // Also moves the player in and out of the TestArena.
        internal static void Displace(GorillaLocomotion.Player player, Vector3 extra)
        {
            // Move the body by the extra distance.
            player.transform.position += extra;

            // Slide the recorded points by the same amount so the next frame sees a consistent move.
            player.lastLeftHandPosition += extra;
            // Every stored point gets the same offset as the transform, so hands, head and body
            // keep their positions relative to each other.
            player.lastRightHandPosition += extra;
            player.lastHeadPosition += extra;
            player.lastPosition += extra;
            // The hand followers are Transforms and are moved in world space as well.
            player.leftHandFollower.position += extra;
            player.rightHandFollower.position += extra;
        }
    }

    // Debug readout. Off by default, toggled with F3.
    // Values show above your right hand, plus an on-screen window with current values and sliders.
    internal class DebugOverlay : MonoBehaviour
    {
        /// <summary>
        /// The last name, Custom, has no entry in PresetColors. Custom is always handled through
        /// the RGB config values, so PresetColors is only indexed 0 to 7.
        /// </summary>
        private static readonly string[] PresetNames =
            { "Green", "White", "Cyan", "Yellow", "Orange", "Red", "Pink", "Blue", "Custom" };
        private static readonly Color[] PresetColors = new Color[]
        {
            new Color(0.2f, 1f, 0.2f), Color.white, Color.cyan, Color.yellow,
            new Color(1f, 0.55f, 0.1f), new Color(1f, 0.25f, 0.25f),
            new Color(1f, 0.4f, 0.8f), new Color(0.4f, 0.6f, 1f)
        };

        /// <summary>
        /// Only x, y and width matter here. Height is reset to 0 every OnGUI so GUILayout sizes the
        /// window to its contents.
        /// </summary>
        private Rect windowRect = new Rect(20f, 20f, 330f, 0f);

        // Foldout state for the window's collapsible sections.
        private bool openSpeed = true, openText = true, openArena;

        // The per-line toggles for the hand text.
        private static ConfigEntry<bool>[] LineToggles => new[]
        {
            Plugin.ShowPosture, Plugin.ShowVelocity, Plugin.ShowSpeed, Plugin.ShowSwing, Plugin.ShowCrawl, Plugin.ShowMove
        };

        private TextMesh text;
        /// <summary>
        /// Both builders are reused each frame by clearing their Length, rather than allocating new
        /// ones.
        /// </summary>
        private readonly StringBuilder fullSb = new StringBuilder();   // everything, for the window
        private readonly StringBuilder handSb = new StringBuilder();   // only the lines with Show on
        private string readoutFull = "";
        /// <summary>
        /// Set by any control that changes a setting. Cleared once OnGUI saves the config on a
        /// mouse release.
        /// </summary>
        private bool dirty;

        private Vector3 lastPos;
        /// <summary>
        /// False whenever the readout is off or no player exists. The first frame afterwards then
        /// only records lastPos instead of computing a velocity from a stale position.
        /// </summary>
        private bool hasLast;
        private Vector3 velocity;

        // ---------- window ----------

        private void OnGUI()
        {
            windowRect.height = 0f;     // auto-size
            // The returned rect is stored so that dragging, which changes x and y inside the
            // window, persists across frames.
            windowRect = GUILayout.Window(18517, windowRect, DrawWindow, "cylafen");
            // Save once the mouse is released, not on every slider step.
            if (dirty && Event.current.rawType == EventType.MouseUp)
            {
                // rawType is checked because it still reports MouseUp after a control has used the
                // event, when Event.type would read Used.
                Plugin.SaveConfig();
                dirty = false;
            }
        }

        // One master toggle, then collapsible sections grouping the related settings.
        private void DrawWindow(int id)
        {
            // Drawn even when debug mode is off, so the window can always switch it back on.
            Toggle(" Debug mode (F3)", Plugin.DebugEnabled);
            if (Plugin.DebugEnabled.Value)
            {
                // readoutFull comes from the last LateUpdate, so the window lags the hand text by
                // at most one frame.
                GUILayout.Label(Plugin.GetPlayer() == null ? "Player not found yet" : readoutFull);

                openSpeed = Foldout(openSpeed, "Speed tuning");
                if (openSpeed) DrawSpeedSection();

                openText = Foldout(openText, "Hand text");
                if (openText) DrawTextSection();

                openArena = Foldout(openArena, "Test arena");
                if (openArena) DrawArenaSection();
            }
            // Called without a rect, so the whole window area acts as the drag handle.
            GUI.DragWindow();
        }

        private void DrawSpeedSection()
        {
            GUILayout.Label("Walk (standing, arm waving)");
            Slider("Max speed x", Plugin.WalkMaxMult, 1f, 8f);
            Slider("Waving starts at", Plugin.SwingMin, 0f, 3f);
            Slider("Waving max at", Plugin.SwingMax, 0.5f, 5f);

            GUILayout.Space(4f);
            GUILayout.Label("Crawl");
            Slider("Max speed x", Plugin.CrawlMaxMult, 1f, 10f);
            Slider("Crawl starts at", Plugin.CrawlMin, 0f, 2f);
            Slider("Crawl max at", Plugin.CrawlMax, 0.5f, 4f);

            if (GUILayout.Button("Reset speed sliders to defaults"))
            {
                // Only these six entries are reset. Text, color and arena settings keep their
                // values.
                var speed = new[] { Plugin.WalkMaxMult, Plugin.SwingMin, Plugin.SwingMax,
                                    Plugin.CrawlMaxMult, Plugin.CrawlMin, Plugin.CrawlMax };
                // BoxedValue lets one loop assign the untyped DefaultValue back into each float
                // entry.
                foreach (var e in speed) e.BoxedValue = e.DefaultValue;
                dirty = true;
            }
        }

        private void DrawTextSection()
        {
            GUILayout.Label("Show on the hand text:");
            Toggle(" Posture (standing / crawling)", Plugin.ShowPosture);
            Toggle(" Velocity (x, y, z)", Plugin.ShowVelocity);
            Toggle(" Speed", Plugin.ShowSpeed);
            Toggle(" Arm swing + walk multiplier", Plugin.ShowSwing);
            Toggle(" Crawl speed + multiplier", Plugin.ShowCrawl);
            Toggle(" Walk speed (base / now)", Plugin.ShowMove);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Speed only"))
            {
                // Reference comparison: only the ShowSpeed entry ends up true and every other line
                // is switched off.
                foreach (var e in LineToggles) e.Value = e == Plugin.ShowSpeed;
                dirty = true;
            }
            if (GUILayout.Button("Show all"))
            {
                foreach (var e in LineToggles) e.Value = true;
                dirty = true;
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            Toggle(" Keep upright (don't tilt with the hand)", Plugin.KeepUpright);
            Toggle(" Only show while looking at it", Plugin.LookToShow);
            Slider("Text size", Plugin.ReadoutSize, 0.004f, 0.04f);
            Slider("Height above hand", Plugin.TextHeight, 0f, 0.5f);
            Slider("Look angle", Plugin.LookAngle, 10f, 90f);

            GUILayout.Space(6f);
            GUILayout.Label("Color");
            // Clamping keeps a hand-edited out-of-range index from breaking SelectionGrid. For
            // example, a saved 20 shows as Custom (8) and a negative value as Green (0).
            int cur = Mathf.Clamp(Plugin.ColorPreset.Value, 0, PresetNames.Length - 1);
            int picked = GUILayout.SelectionGrid(cur, PresetNames, 3);
            // The preset is written only when the selection actually changes, so an unchanged grid
            // doesn't mark the config for saving.
            if (picked != cur)
            {
                Plugin.ColorPreset.Value = picked;
                dirty = true;
            }
            // RGB sliders only matter when Custom is the selected preset.
            if (picked == PresetNames.Length - 1)
            {
                Slider("Red", Plugin.ColorR, 0f, 1f);
                Slider("Green", Plugin.ColorG, 0f, 1f);
                Slider("Blue", Plugin.ColorB, 0f, 1f);
            }
        }

        private void DrawArenaSection()
        {
            Slider("Vent width", Plugin.VentWidth, 0.6f, 2f);
            Slider("Vent height", Plugin.VentHeight, 0.5f, 1.6f);
            TestArena arena = TestArena.Instance;
            GUILayout.BeginHorizontal();
            // The label and both buttons tolerate a missing TestArena.Instance by doing nothing.
            if (GUILayout.Button(arena != null && arena.InArena ? "Leave arena (F4)" : "Enter arena (F4)"))
            {
                if (arena != null) arena.Toggle();
            }
            if (GUILayout.Button("Rebuild vents"))
            {
                if (arena != null) arena.Rebuild();
            }
            GUILayout.EndHorizontal();
        }

        private static bool Foldout(bool open, string title)
        {
            // Drawn with the button style so the header reads as a clickable bar. The returned
            // value is the new open state.
            return GUILayout.Toggle(open, (open ? "[-] " : "[+] ") + title, GUI.skin.button);
        }

        // Checkbox that also marks settings for saving.
        private void Toggle(string label, ConfigEntry<bool> entry)
        {
            bool v = GUILayout.Toggle(entry.Value, label);
            // Writing only on a real change keeps each repaint from flagging a save.
            if (v != entry.Value)
            {
                entry.Value = v;
                dirty = true;
            }
        }

        private void Slider(string label, ConfigEntry<float> entry, float min, float max)
        {
            GUILayout.BeginHorizontal();
            // F2 shows the current value to two decimals next to its label in a fixed 170 px
            // column, so sliders line up.
            GUILayout.Label(label + "  " + entry.Value.ToString("F2"), GUILayout.Width(170f));
            float v = GUILayout.HorizontalSlider(entry.Value, min, max);
            GUILayout.EndHorizontal();
            // Approximately avoids marking dirty on float noise when the slider hasn't moved.
            if (!Mathf.Approximately(v, entry.Value))
            {
                entry.Value = v;
                dirty = true;
            }
        }

        // ---------- readout ----------

        private void Update()
        {
            // Keyboard.current is null when no keyboard is connected, and then F3 does nothing.
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null && kb.f3Key.wasPressedThisFrame)
            {
                Plugin.DebugEnabled.Value = !Plugin.DebugEnabled.Value;
                // Saved at once rather than through dirty, since a key press brings no MouseUp to
                // trigger the window's save.
                Plugin.SaveConfig();
            }
        }

        private static Color CurrentColor()
        {
            // Same clamp as the color grid, so the hand text and the window agree on which preset
            // is active.
            int i = Mathf.Clamp(Plugin.ColorPreset.Value, 0, PresetNames.Length - 1);
            if (i == PresetNames.Length - 1)
                return new Color(Plugin.ColorR.Value, Plugin.ColorG.Value, Plugin.ColorB.Value);
            return PresetColors[i];
        }

        private void AddLine(string line, ConfigEntry<bool> showOnHand)
        {
            // A newline is added only between lines, so neither text ends with a blank line.
            if (fullSb.Length > 0) fullSb.Append('\n');
            fullSb.Append(line);
            // The flag is read each frame, so toggling a line updates the hand text on the next
            // frame.
            if (showOnHand.Value)
            {
                if (handSb.Length > 0) handSb.Append('\n');
                handSb.Append(line);
            }
        }

        private void LateUpdate()
        {
            var player = Plugin.GetPlayer();
            // Hiding here keeps the TextMesh object for reuse rather than destroying it.
            if (player == null || !Plugin.DebugEnabled.Value)
            {
                SetVisible(false);
                hasLast = false;
                return;
            }

            // Velocity from position delta, smoothed.
            float dt = Time.deltaTime;
            Vector3 pos = player.transform.position;
            // LateUpdate runs after every Update, so the delta includes both the game's move and
            // any crawl displacement added this frame. 15*dt smooths it, roughly 17% per frame at
            // 90 fps.
            if (hasLast && dt > 0f)
                velocity = Vector3.Lerp(velocity, (pos - lastPos) / dt, 15f * dt);
            lastPos = pos;
            hasLast = true;

            var ctrl = Plugin.MoveCtrl;
            bool handDown = player.wasLeftHandTouching || player.wasRightHandTouching;

            // With a controller its debugSwitch decides: true reads as Standing. Without one, only
            // hand contact is known, so no contact is shown as Unknown rather than Standing.
            string state = ctrl != null ? (ctrl.debugSwitch ? "Standing" : "Crawling")
                                        : (handDown ? "Crawling" : "Unknown");
            float speedAll = velocity.magnitude;
            // Flat speed drops the vertical part, matching the horizontal-only measure the crawl
            // boost uses.
            float speedFlat = new Vector3(velocity.x, 0f, velocity.z).magnitude;

            // Every line goes in the window; the hand text only gets the checked ones.
            fullSb.Length = 0;
            handSb.Length = 0;
            AddLine(state, Plugin.ShowPosture);
            AddLine(string.Format("Vel  {0:F2}, {1:F2}, {2:F2}", velocity.x, velocity.y, velocity.z), Plugin.ShowVelocity);
            AddLine(string.Format("Speed {0:F2} m/s (flat {1:F2})", speedAll, speedFlat), Plugin.ShowSpeed);
            AddLine(string.Format("Swing {0:F2}  Walk x{1:F2}", Plugin.SwingSpeed, Plugin.walkMult), Plugin.ShowSwing);
            AddLine(string.Format("Crawl {0:F2}  x{1:F2}", Plugin.CrawlSpeed, Plugin.CrawlMult), Plugin.ShowCrawl);
            AddLine(string.Format("Move base {0:F2} now {1:F2}", Plugin.BaseMoveSpeed, Plugin.CurrentMoveSpeed), Plugin.ShowMove);
            // Built before the hand check so the window still gets every line when nothing is
            // selected for the hand.
            readoutFull = fullSb.ToString();

            if (handSb.Length == 0)
            {
                // Nothing selected for the hand, hide it and skip the placement work.
                SetVisible(false);
                return;
            }

            // The TextMesh is only created once something actually needs to appear on the hand.
            EnsureText();
            text.characterSize = Plugin.ReadoutSize.Value;
            text.color = CurrentColor();
            text.text = handSb.ToString();
            SetVisible(true);

            var hand = player.rightHandTransform;
            var head = player.headCollider.transform;
            // Placed straight up in world space, so hand rotation never moves the text, only hand
            // position.
            text.transform.position = hand.position + Vector3.up * Plugin.TextHeight.Value;

            // Face the player, optionally kept upright so it stays readable at any hand tilt.
            Vector3 toHead = text.transform.position - head.position;
            // Dropping y keeps the text vertical. Otherwise it tilts to point along the line from
            // the head.
            if (Plugin.KeepUpright.Value) toHead.y = 0f;
            // Guards against a near-zero look vector, such as text directly above the head with
            // KeepUpright on, where LookRotation has no usable direction.
            if (toHead.sqrMagnitude > 0.0001f)
                text.transform.rotation = Quaternion.LookRotation(toHead, Vector3.up);

            // Only show while the camera looks toward the text.
            if (Plugin.LookToShow.Value)
            {
                // Falls back to the head collider when no camera is tagged MainCamera.
                var cam = Camera.main != null ? Camera.main.transform : head;
                float angle = Vector3.Angle(cam.forward, text.transform.position - cam.position);
                // If the text is more than LookAngle degrees (default 35) off the view direction,
                // it is hidden. When LookToShow is off, the earlier SetVisible(true) stands.
                SetVisible(angle < Plugin.LookAngle.Value);
            }
        }

        private void EnsureText()
        {
            // Created lazily once and reused. It is null again only after OnDestroy or if Unity
            // destroys it.
            if (text != null) return;
            var go = new GameObject("cylafen_debug_text");
            // HideAndDontSave keeps the object out of the hierarchy and alive across scene loads.
            // That is why OnDestroy must remove it explicitly.
            go.hideFlags = HideFlags.HideAndDontSave;
            text = go.AddComponent<TextMesh>();
            var font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.font = font;
            // Using the font's own material makes the mesh render with that font's glyph texture.
            go.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            // A large font size with a small characterSize keeps the glyphs sharp at a small world
            // size.
            text.fontSize = 48;
            text.anchor = TextAnchor.LowerCenter;    // anchored at the bottom so a longer readout grows upward
            text.alignment = TextAlignment.Center;   //   away from the hand.
            Plugin.Logger.LogInfo("Created debug readout text object.");
        }

        private void SetVisible(bool visible)
        {
            // SetActive is called only on a real change, since LateUpdate may request the same
            // state every frame.
            if (text != null && text.gameObject.activeSelf != visible)
                text.gameObject.SetActive(visible);
        }

        private void OnDestroy()
        {
            // Without this the hidden, unsaved text object would outlive the overlay.
            if (text != null) Object.Destroy(text.gameObject);
        }
    }

    [BepInPlugin("cylafen", "Crawl Boost", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and used by the static helpers and other classes, so none of them may log
        /// before Awake runs.
        /// </summary>
        internal static ManualLogSource Logger;
        internal static Plugin Instance;
        /// <summary>
        /// Smoothed mean of both controllers' speeds in m/s, written by Update and read by
        /// ApplyWalkSpeed and the readout.
        /// </summary>
        internal static float SwingSpeed;
        /// <summary>
        /// Smoothed crawl speed and multiplier are written by the crawl postfix. Plugin only reads
        /// them, for logging.
        /// </summary>
        internal static float CrawlSpeed;
        internal static float CrawlMult = 1f;

        internal static float walkMult = 1f;    // also read by DebugOverlay
        internal static float BaseMoveSpeed;    // what the game wants
        internal static float CurrentMoveSpeed; // what is applied now
        /// <summary>
        /// These entries are static so the Harmony patches, which are static methods, can read them
        /// without an instance.
        /// </summary>
        internal static ConfigEntry<float> SwingMin, SwingMax, WalkMaxMult;
        internal static ConfigEntry<float> CrawlMin, CrawlMax, CrawlMaxMult;
        internal static ConfigEntry<bool> DebugEnabled;
        internal static ConfigEntry<bool> LookToShow;
        internal static ConfigEntry<float> ReadoutSize, LookAngle;
        internal static ConfigEntry<float> VentWidth, VentHeight;
        internal static ConfigEntry<bool> ShowPosture, ShowVelocity, ShowSpeed, ShowSwing, ShowCrawl, ShowMove;
        internal static ConfigEntry<bool> KeepUpright;
        internal static ConfigEntry<float> TextHeight;
        internal static ConfigEntry<float> ColorR, ColorG, ColorB;
        internal static ConfigEntry<int> ColorPreset;   // index into the preset list, last one = Custom

        /// <summary>
        /// Read-only view for the overlay. Only FindTargets assigns the backing field.
        /// </summary>
        internal static MoveTypeController MoveCtrl => moveCtrl;

        internal static Player GetPlayer()
        {
            // Unity's overloaded null check treats a destroyed Player as null, so a player lost on
            // a scene change is searched for again.
            if (cachedPlayer != null) return cachedPlayer;
            if (Player.Instance != null) { cachedPlayer = Player.Instance; return cachedPlayer; }
            // The scene-wide search runs at most once per unscaled second while no player is
            // found. Calls in between return null cheaply.
            if (Time.unscaledTime < nextPlayerSearch) return null;
            nextPlayerSearch = Time.unscaledTime + 1f;
            cachedPlayer = Object.FindObjectOfType<Player>();
            if (cachedPlayer != null)
                Logger.LogInfo(
                    "Found Player on '" + cachedPlayer.gameObject.name + "'");
            return cachedPlayer;
        }

        // Plugin.Instance is this config's owner, so Save works here.
        internal static void SaveConfig()
        {
            // Static so callers without a Plugin reference can save. Before Awake, Instance is
            // null and nothing is written.
            if (Instance != null) Instance.Config.Save();
        }

        private static MoveTypeController moveCtrl;
        private static ContinuousMoveProviderBase provider;
        /// <summary>
        /// The moveSpeed value last written by ApplyWalkSpeed. Without a controller, a mismatch
        /// with the provider shows the game changed the speed itself.
        /// </summary>
        private static float lastSetSpeed;
        /// <summary>
        /// Counts unscaled seconds between FindTargets attempts while the provider or controller is
        /// missing.
        /// </summary>
        private float findTimer;
        private float logTimer;
        private static Player cachedPlayer;
        private static float nextPlayerSearch;

        private void Awake()
        {
            Logger = base.Logger;
            Instance = this;

            // Hide this object from the editor/hierarchy.
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Settings go to the file only when a slider is released (see DebugOverlay.OnGUI),
            // not on every value change.
            Config.SaveOnConfigSet = false;

            // All entries are bound before PatchAll because the crawl postfix reads CrawlMin,
            // CrawlMax and CrawlMaxMult on its first run.
            SwingMin = Config.Bind("Walk", "SwingMin", 0.6f, "Hand speed (m/s) below which waving gives no bonus.");
            SwingMax = Config.Bind("Walk", "SwingMax", 2.0f, "Hand speed (m/s) at which the walk bonus reaches its cap.");
            WalkMaxMult = Config.Bind("Walk", "MaxMultiplier", 2.5f, "Walk speed multiplier at the cap.");
            CrawlMin = Config.Bind("Crawl", "CrawlMin", 0.3f, "Crawl speed (m/s) below which there is no bonus.");
            CrawlMax = Config.Bind("Crawl", "CrawlMax", 1.5f, "Crawl speed (m/s) at which the crawl bonus reaches its cap.");
            CrawlMaxMult = Config.Bind("Crawl", "MaxMultiplier", 3.5f, "Crawl speed multiplier at the cap.");
            DebugEnabled = Config.Bind("Debug", "Enabled", false, "Show the readout above your right hand and the tuning sliders.");
            ReadoutSize = Config.Bind("Debug", "ReadoutSize", 0.012f, "TextMesh character size of the hand readout.");
            LookToShow = Config.Bind("Debug", "LookToShow", true, "Only show the hand readout while you are looking toward it.");
            LookAngle = Config.Bind("Debug", "LookAngle", 35f, "How close (degrees) to the readout your gaze must be for it to appear.");

            // Which lines show on the hand text. The window always shows everything.
            ShowPosture = Config.Bind("Text", "ShowPosture", true, "Show Standing/Crawling on the hand text.");
            ShowVelocity = Config.Bind("Text", "ShowVelocity", true, "Show the x, y, z velocity on the hand text.");
            ShowSpeed = Config.Bind("Text", "ShowSpeed", true, "Show the player's speed on the hand text.");
            ShowSwing = Config.Bind("Text", "ShowSwing", true, "Show arm swing speed and walk multiplier on the hand text.");
            ShowCrawl = Config.Bind("Text", "ShowCrawl", true, "Show crawl speed and multiplier on the hand text.");
            ShowMove = Config.Bind("Text", "ShowMove", true, "Show the base and current walk speed on the hand text.");

            KeepUpright = Config.Bind("Text", "KeepUpright", true, "Keep the text vertical no matter how the hand is tilted.");
            TextHeight = Config.Bind("Text", "HeightAboveHand", 0.15f, "How far (m) above the hand the text floats.");
            ColorPreset = Config.Bind("Text", "ColorPreset", 0, "Index of the color preset (the last one is Custom).");
            ColorR = Config.Bind("Text", "CustomRed", 0.2f, "Red of the Custom color.");
            ColorG = Config.Bind("Text", "CustomGreen", 1f, "Green of the Custom color.");
            ColorB = Config.Bind("Text", "CustomBlue", 0.2f, "Blue of the Custom color.");
            VentWidth = Config.Bind("Arena", "VentWidth", 1.0f, "Inner width (m) of the test arena vents.");
            VentHeight = Config.Bind("Arena", "VentHeight", 0.9f, "Inner height (m) of the test arena vents.");

            var harmony = new Harmony("cylafen");
            // PatchAll applies the attribute-declared patches in this assembly, including
            // CrawlPatch on the locomotion Update.
            harmony.PatchAll();
            // Patch the move provider's Update so the walk speed is applied right before it moves.
            try
            {
                // AccessTools finds the method even when it is not public. The result is null when
                // no such method exists.
                var target = AccessTools.Method(typeof(ContinuousMoveProviderBase), "Update");
                if (target == null)
                {
                    Logger.LogWarning(
                        "ContinuousMoveProviderBase.Update not found; falling back to per-frame setting.");
                }
                else
                {
                    // On failure or a null target, no prefix is installed. The per-frame
                    // ApplyWalkSpeed in Update still sets the speed.
                    harmony.Patch(target,
                        prefix: new HarmonyMethod(typeof(Plugin), nameof(WalkPrefix)));
                    Logger.LogInfo("Patched ContinuousMoveProviderBase.Update");
                }
            }
            catch (System.Exception e)
            {
                Logger.LogWarning("Could not patch move provider: " + e.Message);
            }

            // The overlay window is always drawn; the readout appears once debug mode is on (F3).
            gameObject.AddComponent<DebugOverlay>();
            // Both components sit on this hidden object and share its lifetime.
            gameObject.AddComponent<TestArena>();
            Logger.LogInfo("Plugin cylafen is loaded!");
        }

        private void OnApplicationQuit()
        {
            // Write to disk and account for any values not saved yet.
            Config.Save();
        }

        private void OnDisable()
        {
            Logger.LogWarning("Plugin component was disabled.");
        }

        private void OnDestroy()
        {
            Logger.LogWarning("Plugin object was destroyed.");
        }

        private void Update()
        {
            // Unscaled time keeps the smoothing and timers independent of Time.timeScale.
            float dt = Time.unscaledDeltaTime;

            // Find the provider, then re-apply every frame in case the game resets moveSpeed.
            float l = GetHandSpeed(XRNode.LeftHand);
            float r = GetHandSpeed(XRNode.RightHand);
            // An invalid controller counts as 0, so with only one hand moving at 2 m/s the average
            // is 1.0. The smoothing factor is 10*dt as for the crawl speed.
            SwingSpeed = Mathf.Lerp(SwingSpeed, (l + r) * 0.5f, 10f * dt);

            if (provider == null || moveCtrl == null)
            {
                findTimer += dt;
                // The search repeats every 2 seconds until both the controller and the provider
                // are known.
                if (findTimer >= 2f)
                {
                    findTimer = 0f;
                    FindTargets();
                }
            }

            // Runs every frame even when the prefix is installed, so the displayed values stay
            // current and a reset moveSpeed is rewritten.
            ApplyWalkSpeed();

            logTimer += dt;
            if (logTimer >= 1f)
            {
                logTimer = 0f;
                // The once-a-second log mirrors the readout's posture naming, where debugSwitch
                // true means standing.
                string state = moveCtrl == null ? "no-controller"
                    : (moveCtrl.debugSwitch ? "standing" : "crawling");
                Logger.LogInfo(
                    $"state={state} swing={SwingSpeed:F2} walkMult={walkMult:F2} " +
                    $"moveSpeed base={BaseMoveSpeed:F2} now={CurrentMoveSpeed:F2} crawl={CrawlSpeed:F2} x{CrawlMult:F2}");
            }
        }

        private static void FindTargets()
        {
            // MoveTypeController owns the move provider, prefer it.
            var ctrl = Object.FindObjectOfType<MoveTypeController>();
            // A controller is replaced only by a different instance found in the scene.
            if (ctrl != null && ctrl != moveCtrl)
            {
                moveCtrl = ctrl;
                Logger.LogInfo(
                    $"Found MoveTypeController on '{ctrl.gameObject.name}', standingSpeed={ctrl.standingSpeed}");
            }

            if (moveCtrl != null && moveCtrl.cmpb != null)
            {
                if (provider != moveCtrl.cmpb)
                {
                    provider = moveCtrl.cmpb;
                    // lastSetSpeed starts at the provider's current speed, so the first comparison
                    // in the no-controller path doesn't take it for a game change.
                    lastSetSpeed = provider.moveSpeed;
                    Logger.LogInfo(
                        "Using the controller's move provider on '" + provider.gameObject.name + "'");
                }
                // When the controller supplies a provider, the fallback search below is skipped.
                return;
            }

            // Fallback, should hardly be needed.
            if (provider == null)
            {
                // Takes the first provider found and seeds the base speed from its current value.
                provider = Object.FindObjectOfType<ContinuousMoveProviderBase>();
                if (provider != null)
                {
                    BaseMoveSpeed = provider.moveSpeed;
                    lastSetSpeed = BaseMoveSpeed;
                    Logger.LogInfo(
                        "Using fallback move provider on '" + provider.gameObject.name + "'");
                }
            }
        }

        // Runs just before the move provider's Update, so it moves with the boosted speed.
        internal static void WalkPrefix(ContinuousMoveProviderBase __instance)
        {
            // The object casts compare references directly, skipping Unity's null-aware equality.
            // Only the chosen provider is changed, and other provider instances move at their own
            // speed.
            if (provider != null && (object)__instance == (object)provider)
                ApplyWalkSpeed();
        }

        // moveSpeed is in m/s.
        private static void ApplyWalkSpeed()
        {
            // Exits until FindTargets has found a provider, leaving moveSpeed untouched.
            if (provider == null) return;
            // With the defaults (0.6, 2.0) a swing of 1.3 m/s gives t 0.5. Below 0.6 it is 0 and
            // above 2.0 it is 1.
            float t = Mathf.InverseLerp(SwingMin.Value, SwingMax.Value, SwingSpeed);

            if (moveCtrl != null)
            {
                // With a controller, the base is always its standingSpeed, whatever moveSpeed
                // currently holds.
                BaseMoveSpeed = moveCtrl.standingSpeed;
                // Crawling: leave the game alone, don't write moveSpeed here.
                if (!moveCtrl.debugSwitch)
                {
                    walkMult = 1f;
                    // In this branch the value reported is whatever the game left in moveSpeed.
                    CurrentMoveSpeed = provider.moveSpeed;
                    return;
                }
            }
            else
            {
                // No controller: track whatever the game sets, and drop the bonus while a hand touches something.
                if (!Mathf.Approximately(provider.moveSpeed, lastSetSpeed))
                    BaseMoveSpeed = provider.moveSpeed;
                Player p = GetPlayer();
                bool hands = p != null && (p.wasLeftHandTouching || p.wasRightHandTouching);
                // t of 0 makes walkMult 1, so the plain base speed is written back while touching.
                if (hands) t = 0f;
            }

            // Continuing the example with the default cap 2.5, t 0.5 gives 1.75. A base of 2 m/s
            // becomes 3.5 m/s.
            walkMult = Mathf.Lerp(1f, WalkMaxMult.Value, t);
            lastSetSpeed = BaseMoveSpeed * walkMult;
            CurrentMoveSpeed = lastSetSpeed;
            // Writes the boosted speed and remembers it, so the next frame can tell the game's own
            // changes from this one.
            provider.moveSpeed = lastSetSpeed;
        }

        private static float GetHandSpeed(XRNode node)
        {
            var device = InputDevices.GetDeviceAtXRNode(node);
            // A missing or disconnected device counts as a still hand.
            if (!device.isValid) return 0f;
            // deviceVelocity is the controller's tracked velocity in m/s, and only its magnitude
            // is used, so direction doesn't matter.
            if (device.TryGetFeatureValue(CommonUsages.deviceVelocity, out Vector3 v))
                return v.magnitude;
            return 0f;
        }
    }
}
