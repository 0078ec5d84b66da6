/*
 * A BepInEx IL2CPP plugin that forces Unity CanvasScaler "Scale With Screen Size" settings onto
 * the game's canvases and keeps a per-canvas snapshot of the prior scaler so the change can be
 * undone. Load binds the config, creates a hidden persistent GameObject carrying a UiDriver, runs
 * a first scan and arms a watcher on the config file. UiDriver.Tick runs from both Update and a
 * 0.25 s timer. It applies reloads signalled by the watcher thread through an interlocked flag,
 * handles the toggle and scale hotkeys, reacts to scene changes, and rescans on a throttled
 * schedule. SafeRescan filters canvases and passes them to ApplyScaler, which records originals
 * once per instance ID and marks each canvas as configured. RevertAll restores those originals and
 * clears the marks, so scale changes and reloads revert and then rescan.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using Il2CppInterop.Runtime.Injection;

#pragma warning disable CS8632

namespace WindowCanvasScaler
{
    /// <summary>
    /// Plugin entry point that owns all config entries and runtime state; the nested UiDriver
    /// reaches it through the static Instance and reads its private fields directly.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// The header writer and the file watcher build the config file name from this value as
        /// "&lt;guid&gt;.cfg".
        /// </summary>
        public const string PluginGuid = "alviria.sod.uiscaler";
        public const string PluginName = "Shadows of Doubt UI Scaler";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Set first thing in Load; UiDriver's Tick and Heartbeat return early while it is null.
        /// </summary>
        internal static Plugin? Instance;

        // ===== Config bindings =====
        internal static ConfigEntry<bool> CfgEnabled = null!;
        internal static ConfigEntry<bool> CfgVerbose = null!;
        internal static ConfigEntry<bool> CfgLogTicks = null!;

        internal static ConfigEntry<int> CfgRefWidth = null!;
        internal static ConfigEntry<int> CfgRefHeight = null!;
        internal static ConfigEntry<float> CfgMatchWH = null!;
        /// <summary>
        /// Divides the reference resolution in ApplyScaler, so a larger value gives a smaller
        /// reference and therefore bigger UI.
        /// </summary>
        internal static ConfigEntry<float> CfgUiScale = null!;

        internal static ConfigEntry<bool> CfgIncludeWorldSpace = null!;
        internal static ConfigEntry<bool> CfgActiveSceneOnly = null!;

        internal static ConfigEntry<string> CfgCanvasIncludeTokens = null!;
        internal static ConfigEntry<string> CfgCanvasExcludeTokens = null!;

        /// <summary>
        /// Tick floors this again at 250 ms when it schedules the next rescan.
        /// </summary>
        internal static ConfigEntry<int> CfgRescanMS = null!;

        // Hotkeys (Unity KeyCode names)
        internal static ConfigEntry<string> CfgKeyToggle = null!;
        internal static ConfigEntry<string> CfgKeyScaleUp = null!;
        internal static ConfigEntry<string> CfgKeyScaleDown = null!;

        // ===== Runtime state =====
        private readonly HashSet<int> _configuredCanvasIds = new(); // InstanceID of Canvas
        /// <summary>
        /// Pre-plugin scaler state per canvas InstanceID, written only the first time a canvas is
        /// seen, so repeated revert/apply cycles never overwrite the true originals; entries leave
        /// only when RevertAll finds the canvas destroyed. The hash set above marks canvases
        /// already configured and is cleared to force reapplication.
        /// </summary>
        private readonly Dictionary<int, (Canvas canvas, OriginalScaler orig)> _originalById = new();

        /// <summary>
        /// Deadline in unscaled milliseconds; starting at 0 makes the first Tick rescan
        /// immediately.
        /// </summary>
        private double _nextRescanAtMs = 0;

        private UiDriver? _driver;
        private string _lastSceneName = string.Empty;
        private int _lastSceneIndex = -1;

        /// <summary>
        /// Last processed Enabled value, compared by a config reload to detect on/off transitions.
        /// </summary>
        private bool _lastEnabledState = true;

        // Hotkeys — actual KeyCodes we’ll poll
        private KeyCode _keyToggle = KeyCode.F9;
        /// <summary>
        /// Default keys, replaced by UpdateParsedHotkeys during Load.
        /// </summary>
        private KeyCode _keyUp = KeyCode.F11;
        private KeyCode _keyDown = KeyCode.F10;

        // Config watcher
        private FileSystemWatcher? _cfgWatcher;
        /// <summary>
        /// Set to 1 on the watcher's thread and swapped back to 0 by Tick on the main thread, so
        /// several file events between ticks collapse into one reload.
        /// </summary>
        private int _cfgReloadRequested = 0; // 0/1 (use Interlocked)

        /// <summary>
        /// Order matters: entries are bound before anything reads them, the IL2CPP type is
        /// registered before AddComponent, and the header is written before the watcher is armed.
        /// </summary>
        public override void Load()
        {
            Instance = this;

            // Ensure descriptions appear in the .cfg file
            Config.GenerateSettingDescriptions = true;
            // With this set, each Value assignment in the hotkey handlers also writes the file,
            // which can raise a watcher event and cause a reload on a later Tick.
            Config.SaveOnConfigSet = true;

            // ---- Bind settings (Enabled FIRST)
            CfgEnabled = Config.Bind(
                "General", "Enabled", true,
                "Master switch for this plugin.\n" +
                "true = apply Canvas Scaler to eligible canvases (recommended)\n" +
                "false = revert canvases and stop further scaling.");

            CfgVerbose = Config.Bind(
                "Logging", "Verbose", false,
                "When true, prints detailed discovery/apply logs to BepInEx console/log.");

            CfgLogTicks = Config.Bind(
                "Logging", "LogTicks", false,
                "When true, prints a short heartbeat with scene name and configured canvas count.");

            // Range descriptions are attached so out-of-range values are constrained by BepInEx;
            // ApplyScaler and Tick still apply their own floors and clamps.
            CfgRefWidth = Config.Bind(
                "CanvasScaler", "ReferenceWidth", 1920,
                new ConfigDescription(
                    "Reference width for Canvas Scaler (Scale With Screen Size).",
                    new AcceptableValueRange<int>(320, 7680)));

            CfgRefHeight = Config.Bind(
                "CanvasScaler", "ReferenceHeight", 1080,
                new ConfigDescription(
                    "Reference height for Canvas Scaler (Scale With Screen Size).",
                    new AcceptableValueRange<int>(240, 4320)));

            CfgMatchWH = Config.Bind(
                "CanvasScaler", "MatchWidthOrHeight", 0.5f,
                new ConfigDescription(
                    "0 = match width, 1 = match height, 0.5 = balanced.",
                    new AcceptableValueRange<float>(0f, 1f)));

            CfgUiScale = Config.Bind(
                "CanvasScaler", "UiScaleMultiplier", 1.0f,
                new ConfigDescription(
                    "Global UI size multiplier (no transform scaling).",
                    new AcceptableValueRange<float>(0.1f, 5f)));

            CfgIncludeWorldSpace = Config.Bind(
                "Filter", "IncludeWorldSpaceCanvases", false,
                "When true, also configure canvases in RenderMode.WorldSpace.");

            CfgActiveSceneOnly = Config.Bind(
                "Filter", "ActiveSceneOnly", true,
                "If true, only canvases from the active scene are considered.");

            CfgCanvasIncludeTokens = Config.Bind(
                "Filter", "CanvasInclude", "",
                "Comma-separated name tokens to include; empty = include all.");

            CfgCanvasExcludeTokens = Config.Bind(
                "Filter", "CanvasExclude", "",
                "Comma-separated name tokens to exclude; Exclude wins over Include.");

            CfgRescanMS = Config.Bind(
                "Perf", "RescanEveryMilliseconds", 2000,
                new ConfigDescription(
                    "How often to re-scan for new canvases (ms).",
                    new AcceptableValueRange<int>(250, 30000)));

            // Hotkey strings go through ParseKey; a blank or unknown name falls back to the
            // default key.
            CfgKeyToggle = Config.Bind(
                "Hotkeys", "Toggle", "F9",
                "Enable/disable the plugin. Example values: F9, F8, BackQuote");

            CfgKeyScaleUp = Config.Bind(
                "Hotkeys", "ScaleUp", "F11",
                "Increase UiScaleMultiplier by +5% (cap 5.0).");

            CfgKeyScaleDown = Config.Bind(
                "Hotkeys", "ScaleDown", "F10",
                "Decrease UiScaleMultiplier by −5% (floor 0.1).");

            // Store starting state for change detection
            _lastEnabledState = CfgEnabled.Value;
            // Parsed before DumpConfig so the log shows the effective KeyCodes beside the raw
            // strings.
            UpdateParsedHotkeys();

            // ---- Driver on persistent host
            ClassInjector.RegisterTypeInIl2Cpp<UiDriver>();
            var host = new GameObject("ShadowsOfDoubt.UIScaler.Host");
            // Hidden from the hierarchy and kept across scene loads, so the driver's timers and
            // Update keep running for the whole session.
            host.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(host);
            _driver = host.AddComponent<UiDriver>();

            Info($"Shadows of Doubt UI Scaler loaded.");
            DumpConfig();

            // Seeds the scene tracking so the first Tick does not report the starting scene as a
            // change.
            var scene = SceneManager.GetActiveScene();
            _lastSceneName = scene.name ?? string.Empty;
            _lastSceneIndex = scene.buildIndex;

            // Initial apply + setup config header + watcher
            SafeRescan();
            // Runs before StartConfigWatcher, so prepending the header does not itself raise a
            // reload request.
            WriteConfigHeaderIfMissing();
            StartConfigWatcher();
        }

        // ===== Main work =====
        private void SafeRescan()
        {
            // Any exception is logged rather than thrown, so a failing scan cannot break Load,
            // Update or the repeating timer.
            try
            {
                var scene = SceneManager.GetActiveScene();
                // FindObjectsOfTypeAll also returns inactive canvases and ones not in any loaded
                // scene, which the scene-handle check below removes when ActiveSceneOnly is on.
                var canvases = Resources.FindObjectsOfTypeAll<Canvas>();

                int seen = 0, applied = 0;
                foreach (var c in canvases)
                {
                    if (c == null) continue;

                    // Filters run in order: render mode, then scene, then name; "seen" counts
                    // canvases that pass all three and "applied" counts those newly configured.
                    if (!CfgIncludeWorldSpace.Value && c.renderMode == RenderMode.WorldSpace) continue;

                    if (CfgActiveSceneOnly.Value)
                    {
                        if (c.gameObject.scene.handle != scene.handle) continue;
                    }

                    if (!NameAllowed(c.name, CfgCanvasIncludeTokens.Value, CfgCanvasExcludeTokens.Value))
                        continue;

                    seen++;
                    if (ApplyScaler(c)) applied++;
                }

                if (CfgVerbose.Value)
                    DebugMsg($"Rescan: seen={seen}, configuredNow={applied}, totalConfigured={_configuredCanvasIds.Count}");
            }
            catch (Exception e)
            {
                Info($"Rescan error: {e}");
            }
        }

        /// <summary>
        /// Returns true only if this call configured the canvas; an already-marked canvas, a
        /// skipped world-space canvas or an exception gives false.
        /// </summary>
        private bool ApplyScaler(Canvas c)
        {
            try
            {
                var id = c.GetInstanceID();

                // Save original once
                if (!_originalById.ContainsKey(id))
                {
                    // The snapshot is taken before any change; with no existing scaler the default
                    // fields are placeholders and existed=false tells RevertAll to destroy the
                    // added component instead of restoring values.
                    var existing = c.GetComponent<CanvasScaler>();
                    var orig = new OriginalScaler
                    {
                        existed = existing != null,
                        uiScaleMode = existing != null ? existing.uiScaleMode : CanvasScaler.ScaleMode.ConstantPixelSize,
                        referenceResolution = existing != null ? existing.referenceResolution : new Vector2(1920, 1080),
                        matchWidthOrHeight = existing != null ? existing.matchWidthOrHeight : 0.5f,
                        screenMatchMode = existing != null ? existing.screenMatchMode : CanvasScaler.ScreenMatchMode.MatchWidthOrHeight
                    };
                    _originalById[id] = (c, orig);
                }

                // The original is recorded even for canvases that are skipped here, so one is
                // available whenever the canvas is configured later.
                if (_configuredCanvasIds.Contains(id)) return false;

                if (!CfgIncludeWorldSpace.Value && c.renderMode == RenderMode.WorldSpace) return false;

                var cs = c.GetComponent<CanvasScaler>();
                if (cs == null)
                    cs = c.gameObject.AddComponent<CanvasScaler>();

                cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;

                // The multiplier is floored at 0.1 to keep the division positive, and each axis is
                // rounded and kept at least 1; for example 1920x1080 at 1.25 gives 1536x864, and
                // at 2.0 gives 960x540, drawing the UI twice as large.
                float mult = Mathf.Max(0.1f, CfgUiScale.Value);
                var targetRef = new Vector2(
                    Mathf.Max(1, Mathf.RoundToInt(CfgRefWidth.Value / mult)),
                    Mathf.Max(1, Mathf.RoundToInt(CfgRefHeight.Value / mult))
                );

                cs.referenceResolution = targetRef;
                cs.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                cs.matchWidthOrHeight = Mathf.Clamp01(CfgMatchWH.Value);

                // Rebuilds canvas layouts now so the new scaling shows without waiting for the
                // next canvas update.
                Canvas.ForceUpdateCanvases();

                _configuredCanvasIds.Add(id);

                if (CfgVerbose.Value)
                    DebugMsg($"Configured CanvasScaler on '{c.name}' (mode={c.renderMode}, ref={cs.referenceResolution}, match={cs.matchWidthOrHeight:0.00})");

                return true;
            }
            catch (Exception e)
            {
                Info($"ApplyScaler error on canvas '{c?.name}': {e}");
                return false;
            }
        }

        /// <summary>
        /// Iterates over a copy because destroyed canvases, which compare equal to null, are
        /// removed from the dictionary during the loop; a live canvas whose scaler is already gone
        /// is left as it is, and live entries are kept so their originals survive the next apply.
        /// </summary>
        private void RevertAll()
        {
            int reverted = 0, removed = 0;

            foreach (var kv in _originalById.ToArray())
            {
                var id = kv.Key;
                var (canvas, orig) = kv.Value;

                if (canvas == null)
                {
                    _originalById.Remove(id);
                    removed++;
                    continue;
                }

                var cs = canvas.GetComponent<CanvasScaler>();
                if (!orig.existed && cs != null)
                {
                    // Destroy would wait for the frame's end, and a rescan in this tick would
                    // configure the doomed scaler and mark the canvas done.
                    UnityEngine.Object.DestroyImmediate(cs);
                    reverted++;
                }
                else if (orig.existed && cs != null)
                {
                    cs.uiScaleMode = orig.uiScaleMode;
                    cs.referenceResolution = orig.referenceResolution;
                    cs.screenMatchMode = orig.screenMatchMode;
                    cs.matchWidthOrHeight = orig.matchWidthOrHeight;
                    reverted++;
                }
            }

            // Clearing the marks lets the next SafeRescan configure every eligible canvas again.
            _configuredCanvasIds.Clear();
            Canvas.ForceUpdateCanvases();

            Info($"Reverted {reverted} canvases; cleaned {removed} stale entries.");
        }

        // ===== Utilities =====

        private void WriteConfigHeaderIfMissing()
        {
            // Returns when the file does not exist yet; otherwise the marker on the first line
            // makes the prepend happen at most once per file.
            try
            {
                string cfgPath = Path.Combine(BepInEx.Paths.ConfigPath, PluginGuid + ".cfg");
                if (!File.Exists(cfgPath)) return;

                var text = File.ReadAllText(cfgPath);
                if (!text.StartsWith("# === Shadows of Doubt UI Scaler ===", StringComparison.Ordinal))
                {
                    var header = string.Join(Environment.NewLine, new[]
                    {
                        "# === Shadows of Doubt UI Scaler ===",
                        $"# Version: {PluginVersion}",
                        "#",
                        "# This file configures how the mod scales UI using Unity's Canvas Scaler",
                        "# (Scale With Screen Size). Lines beginning with '#' are comments.",
                        "#",
                        "# [Hotkeys] take names from Unity's KeyCode enum (e.g., F9, F11, F10, BackQuote).",
                        "# Toggle default is F9 to avoid Steam's default screenshot key F12.",
                        "# Scale step is 0.05 (5%) per press.",
                        "#",
                        "# To reset to defaults, delete this file and restart the game.",
                        "#",
                        ""
                    });

                    // The header is placed before the existing text, leaving the bound settings
                    // below it unchanged.
                    File.WriteAllText(cfgPath, header + text);
                }
            }
            catch (Exception e)
            {
                Info("Config header write skipped: " + e.Message);
            }
        }

        private void StartConfigWatcher()
        {
            // A failure here only disables hot reload; the plugin keeps working with the values
            // loaded at startup.
            try
            {
                string dir = BepInEx.Paths.ConfigPath;
                string file = PluginGuid + ".cfg";

                // The filter limits events to this plugin's config file; Created and Renamed are
                // handled too, since a save can replace the file rather than modify it.
                _cfgWatcher = new FileSystemWatcher(dir, file)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true
                };

                _cfgWatcher.Changed += OnCfgChanged;
                _cfgWatcher.Created += OnCfgChanged;
                _cfgWatcher.Renamed += OnCfgRenamed;

                if (CfgVerbose.Value) Info($"Config hot-reload watcher armed for '{file}'.");
            }
            catch (Exception e)
            {
                Info("Config hot-reload disabled: " + e.Message);
            }
        }

        /// <summary>
        /// Runs on the watcher's thread, so it only raises the flag and leaves all Unity and config
        /// work to Tick.
        /// </summary>
        private void OnCfgChanged(object sender, FileSystemEventArgs e)
        {
            Interlocked.Exchange(ref _cfgReloadRequested, 1);
        }

        private void OnCfgRenamed(object sender, RenamedEventArgs e)
        {
            OnCfgChanged(sender, e);
        }

        /// <summary>
        /// Accepts commas or semicolons and drops blank pieces; " HUD; ,Menu " yields ["HUD",
        /// "Menu"], and null or whitespace yields an empty array.
        /// </summary>
        private static string[] SplitTokens(string? csv)
        {
            if (string.IsNullOrWhiteSpace(csv)) return Array.Empty<string>();
            return csv.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                      .Select(s => s.Trim())
                      .Where(s => s.Length > 0)
                      .ToArray();
        }

        /// <summary>
        /// Matches are case-insensitive substrings; an empty include list admits every name, and
        /// excludes are tested afterwards so they win. For example "MainMenuCanvas" with include
        /// "menu" and exclude "main" is rejected.
        /// </summary>
        private static bool NameAllowed(string name, string? includeCsv, string? excludeCsv)
        {
            var includes = SplitTokens(includeCsv);
            var excludes = SplitTokens(excludeCsv);

            if (includes.Length > 0)
            {
                bool match = includes.Any(tok => name.IndexOf(tok, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!match) return false;
            }

            if (excludes.Length > 0)
            {
                bool blocked = excludes.Any(tok => name.IndexOf(tok, StringComparison.OrdinalIgnoreCase) >= 0);
                if (blocked) return false;
            }

            return true;
        }

        /// <summary>
        /// Trims and parses case-insensitively, so "f9" gives KeyCode.F9; Enum.TryParse also
        /// accepts numeric strings.
        /// </summary>
        private static KeyCode ParseKey(string? s, KeyCode fallback)
        {
            if (string.IsNullOrWhiteSpace(s)) return fallback;
            return Enum.TryParse<KeyCode>(s.Trim(), ignoreCase: true, out var kc) ? kc : fallback;
        }

        // BepInEx 6 IL2CPP interpolated logging
        internal void Info(string msg) => Log.LogInfo($"[{PluginName}] {msg}");
        internal void DebugMsg(string msg) { if (CfgVerbose.Value) Log.LogInfo($"[{PluginName}] {msg}"); }

        /// <summary>
        /// Logged once from Load to record the effective settings.
        /// </summary>
        private void DumpConfig()
        {
            Info($"Config: Enabled={CfgEnabled.Value}, Ref={CfgRefWidth.Value}x{CfgRefHeight.Value}, Match={CfgMatchWH.Value:0.00}, UiScaleMultiplier={CfgUiScale.Value}, IncludeWorldSpace={CfgIncludeWorldSpace.Value}, ActiveSceneOnly={CfgActiveSceneOnly.Value}, Rescan={CfgRescanMS.Value}ms");
            Info($"Filters: CanvasInclude='{CfgCanvasIncludeTokens.Value}', CanvasExclude='{CfgCanvasExcludeTokens.Value}'");
            Info($"Hotkeys: Toggle={_keyToggle} (cfg='{CfgKeyToggle.Value}'), Up={_keyUp} (cfg='{CfgKeyScaleUp.Value}'), Down={_keyDown} (cfg='{CfgKeyScaleDown.Value}')");
        }

        /// <summary>
        /// Called from Load and after every config reload; previous keys are kept only to log a
        /// change when Verbose is on.
        /// </summary>
        internal void UpdateParsedHotkeys()
        {
            var prevT = _keyToggle;
            var prevU = _keyUp;
            var prevD = _keyDown;

            _keyToggle = ParseKey(CfgKeyToggle.Value, KeyCode.F9);   // default F9
            _keyUp = ParseKey(CfgKeyScaleUp.Value, KeyCode.F11);
            _keyDown = ParseKey(CfgKeyScaleDown.Value, KeyCode.F10);

            if (CfgVerbose.Value)
            {
                if (prevT != _keyToggle || prevU != _keyUp || prevD != _keyDown)
                    Info($"Hotkeys updated: Toggle={_keyToggle}, Up={_keyUp}, Down={_keyDown}");
            }
        }

        // ===== Driver & input handling =====
        public class UiDriver : MonoBehaviour
        {
            /// <summary>
            /// Il2CppInterop uses the IntPtr constructor when wrapping a native instance; the
            /// parameterless one is for managed creation.
            /// </summary>
            public UiDriver(IntPtr handle) : base(handle) { }
            public UiDriver() : base() { }

            private string _toast = "";
            private float _toastUntil = 0f;
            private GUIStyle? _toastStyle;
            /// <summary>
            /// Frame number in which hotkeys were last read; -1 lets the first frame read them.
            /// </summary>
            private int _keysReadFrame = -1;

            /// <summary>
            /// Cancels before scheduling so a repeated enable does not stack duplicate timers; Tick
            /// then runs every 0.25 s and Heartbeat every 3 s after a 1 s delay.
            /// </summary>
            private void OnEnable()
            {
                Plugin.Instance?.DebugMsg("UiDriver.OnEnable");
                CancelInvoke(nameof(Tick));
                CancelInvoke(nameof(Heartbeat));
                InvokeRepeating(nameof(Tick), 0.25f, 0.25f);
                InvokeRepeating(nameof(Heartbeat), 1f, 3f);
            }

            private void OnDisable()
            {
                Plugin.Instance?.DebugMsg("UiDriver.OnDisable");
                CancelInvoke(nameof(Tick));
                CancelInvoke(nameof(Heartbeat));
            }

            private void Update()
            {
                // Hotkeys: poll frequently for responsiveness
                Tick();
            }

            // Runs every ~3s if LogTicks is true
            private void Heartbeat()
            {
                // Does nothing unless LogTicks is on.
                if (!CfgLogTicks.Value || Plugin.Instance == null) return;
                var scene = SceneManager.GetActiveScene();
                Plugin.Instance.Info($"[Tick] scene='{scene.name}' buildIndex={scene.buildIndex} configured={Plugin.Instance._configuredCanvasIds.Count}");
            }

            /// <summary>
            /// Display time is at least 0.5 s and measured in unscaled time, so a paused game
            /// (timeScale 0) still lets the toast expire.
            /// </summary>
            private void ShowToast(string text, float seconds = 1.5f)
            {
                _toast = text ?? "";
                _toastUntil = Time.unscaledTime + Mathf.Max(0.5f, seconds);
            }

            /// <summary>
            /// The style is created lazily because GUI.skin can only be used inside OnGUI. The box
            /// is the screen width minus 40, capped at 800, centered 20 px from the top; on a
            /// 1920-wide screen that is 800 px starting at x=560.
            /// </summary>
            private void OnGUI()
            {
                if (Time.unscaledTime > _toastUntil || string.IsNullOrEmpty(_toast))
                    return;

                if (_toastStyle == null)
                {
                    _toastStyle = new GUIStyle(GUI.skin.label)
                    {
                        alignment = TextAnchor.MiddleCenter,
                        fontStyle = FontStyle.Bold,
                        fontSize = 18
                    };
                }

                var boxWidth = Mathf.Min(Screen.width - 40, 800);
                var rect = new Rect((Screen.width - boxWidth) * 0.5f, 20f, boxWidth, 32f);
                GUI.Box(rect, GUIContent.none);
                GUI.Label(rect, _toast, _toastStyle);
            }

            /// <summary>
            /// Steps run in a fixed order: pending reload, hotkeys, then, only while enabled,
            /// scene-change detection and the throttled rescan.
            /// </summary>
            private void Tick()
            {
                var plugin = Plugin.Instance;
                if (plugin == null) return;

                // --- Config hot-reload ---
                if (Interlocked.Exchange(ref plugin._cfgReloadRequested, 0) == 1)
                {
                    // The flag has just been cleared, so a change landing during the reload
                    // triggers another reload on a later Tick.
                    plugin.Info("Config file changed on disk; reloading...");
                    try
                    {
                        plugin.Config.Reload();      // BepInEx 6 IL2CPP config reload
                        plugin.UpdateParsedHotkeys();

                        bool cfgEnabled = CfgEnabled.Value;

                        // An on-to-off transition reverts everything; an off-to-on transition
                        // clears the marks and scans.
                        if (plugin._lastEnabledState && !cfgEnabled)
                        {
                            plugin.RevertAll();
                            ShowToast("UI Scaler: Disabled (reverted)", 1.5f);
                        }
                        else if (!plugin._lastEnabledState && cfgEnabled)
                        {
                            plugin._configuredCanvasIds.Clear();
                            plugin.SafeRescan();
                            ShowToast("UI Scaler: Enabled", 1.5f);
                        }

                        // While enabled, every reload reverts and reapplies, because the filters,
                        // profile or scale may have changed.
                        if (cfgEnabled)
                        {
                            // profile/filters/scale may have changed → full reset + reapply
                            plugin.RevertAll();
                            plugin.SafeRescan();
                            ShowToast($"UI Scaler: Reloaded ({CfgUiScale.Value:0.00}x)", 1.5f);
                        }

                        // Stored last, so the next reload compares against the state this one
                        // processed.
                        plugin._lastEnabledState = cfgEnabled;
                        plugin.Info("Config reloaded and processed.");
                    }
                    catch (Exception e)
                    {
                        plugin.Info("Config reload failed: " + e.Message);
                    }
                }

                // GetKeyDown stays true for the whole frame and Tick can run twice in it (Update and
                // the timer), so keys are read in the first Tick of a frame only.
                bool keysUnread = _keysReadFrame != Time.frameCount;
                // Recorded whether or not keys are read, so a second Tick in the same frame finds
                // keysUnread false.
                _keysReadFrame = Time.frameCount;

                // --- Toggle on press ---
                if (keysUnread && Input.GetKeyDown(plugin._keyToggle))
                {
                    // Flips and saves the stored setting; _lastEnabledState is updated below, so a
                    // reload caused by this save sees no transition.
                    bool cfgEnabled = !CfgEnabled.Value;
                    CfgEnabled.Value = cfgEnabled;
                    plugin.Config.Save(); // BepInEx 6 IL2CPP

                    if (!cfgEnabled)
                    {
                        plugin.RevertAll();
                        ShowToast("UI Scaler: Disabled (reverted)", 1.5f);
                    }
                    else
                    {
                        plugin._configuredCanvasIds.Clear();
                        plugin.SafeRescan();
                        ShowToast("UI Scaler: Enabled", 1.5f);
                    }

                    plugin._lastEnabledState = cfgEnabled;
                }

                // --- Scale nudge (no tick-time spam) ---
                const float Step = 0.05f; // 5% per press

                if (keysUnread && Input.GetKeyDown(plugin._keyUp))
                {
                    // Adds one step, snaps to the nearest 0.05 by scaling by 20, rounding and
                    // dividing, then clamps to [0.1, 5]; 1.02 becomes 1.07, then 21.4, then 21,
                    // giving 1.05.
                    float newScale = Mathf.Clamp(Mathf.Round((CfgUiScale.Value + Step) * 20f) / 20f, 0.1f, 5f);
                    // At the cap, 5.0 + 0.05 clamps back to 5.0, so the value is unchanged and
                    // nothing is saved or shown.
                    if (Math.Abs(newScale - CfgUiScale.Value) > 1e-4f)
                    {
                        CfgUiScale.Value = newScale;
                        plugin.Config.Save(); // BepInEx 6 IL2CPP
                        ShowToast($"UI Scale: {newScale:0.00}x", 1.5f);

                        // While disabled the new scale is only stored and takes effect on the next
                        // enable or reload.
                        if (CfgEnabled.Value)
                        {
                            plugin.RevertAll();
                            plugin.SafeRescan();
                        }
                    }
                }

                if (keysUnread && Input.GetKeyDown(plugin._keyDown))
                {
                    // Same snapping as scale-up; at the floor, 0.1 - 0.05 clamps back to 0.1 and
                    // the press is ignored.
                    float newScale = Mathf.Clamp(Mathf.Round((CfgUiScale.Value - Step) * 20f) / 20f, 0.1f, 5f);
                    if (Math.Abs(newScale - CfgUiScale.Value) > 1e-4f)
                    {
                        CfgUiScale.Value = newScale;
                        plugin.Config.Save(); // BepInEx 6 IL2CPP
                        ShowToast($"UI Scale: {newScale:0.00}x", 1.5f);

                        if (CfgEnabled.Value)
                        {
                            plugin.RevertAll();
                            plugin.SafeRescan();
                        }
                    }
                }

                // While disabled, scene changes and periodic rescans are skipped; scene tracking
                // is therefore not updated until the plugin is enabled again.
                if (!CfgEnabled.Value) return;

                // Scene change check
                var activeScene = SceneManager.GetActiveScene();
                // Comparing both index and name catches scenes that share a build index, such as
                // -1 for scenes not in the build list.
                if (activeScene.buildIndex != plugin._lastSceneIndex || activeScene.name != plugin._lastSceneName)
                {
                    plugin.Info($"[SceneChange] '{plugin._lastSceneName}' -> '{activeScene.name}' ({plugin._lastSceneIndex}->{activeScene.buildIndex})");
                    plugin._lastSceneName = activeScene.name ?? string.Empty;
                    plugin._lastSceneIndex = activeScene.buildIndex;

                    // Clearing the marks also lets canvases that survived the load, such as those
                    // under DontDestroyOnLoad, be configured again.
                    plugin._configuredCanvasIds.Clear();
                    plugin.SafeRescan();
                }

                // Periodic rescan
                double nowMs = Time.unscaledTime * 1000.0;
                if (nowMs >= plugin._nextRescanAtMs)
                {
                    // The next deadline is set before scanning, and the interval is floored at 250
                    // ms even if the config holds less.
                    plugin._nextRescanAtMs = nowMs + Math.Max(250, CfgRescanMS.Value);
                    plugin.SafeRescan();
                }
            }
        }

        /// <summary>
        /// Snapshot of a canvas's scaler before the plugin touched it; existed decides whether
        /// RevertAll restores these fields or destroys a scaler the plugin added.
        /// </summary>
        private struct OriginalScaler
        {
            public bool existed;
            public CanvasScaler.ScaleMode uiScaleMode;
            public Vector2 referenceResolution;
            public float matchWidthOrHeight;
            public CanvasScaler.ScreenMatchMode screenMatchMode;
        }
    }
}
